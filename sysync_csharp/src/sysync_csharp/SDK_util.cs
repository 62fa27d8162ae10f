/*
 * Defines contact field ordinals and item and map identifier records, plus string helpers that
 * render them as log-style text and build newline-separated "field:value" capability lists. Apo
 * and Parans wrap text, and ApoSub, MapInfo and ItemIDInfo compose them. AddCapa appends to a
 * caller-owned string passed by ref, and NoField and YesField call it with fixed values.
 */
namespace sysync_csharp
{
    /// <summary>
    /// Members number from 0 in declaration order with no explicit values, so inserting or removing
    /// one shifts every later ordinal.
    /// </summary>
    public enum Fields
        : int
    {
        Version,
        FilterLevel,
        FirstName,
        LastName,
        MiddleName,
        Prefix,
        Suffix,
        Unknown_01,
        Nickname,
        Org,
        Department,
        OfficeLocation,
        TelephoneNumbers,
        TelephoneTypes,
        HomePostBoxNo,
        HomeExt,
        HomeStreet,
        HomeCity,
        HomeRegion,
        HomePostalCode,
        HomeCountry,
        WorkPostBoxNo,
        WorkExt,
        WorkStreet,
        WorkCity,
        WorkRegion,
        WorkPostalCode,
        WorkCountry,
        OtherPostBoxNo,
        OtherExt,
        OtherStreet,
        OtherCity,
        OtherRegion,
        OtherPostalCode,
        OtherCountry,
        EmailAddress1,
        EmailAddress2,
        EmailAddress3,
        URL,
        Unknown_02,
        Note,
        IMAddress,
        Profession,
        AssistantName,
        ManagerName,
        Spouse,
        Birthday,
        JobTitle,
        Categories,
        Anniversary,
        Photo
    }

    public struct ItemIDType
    {
        public string item;
        public string parent;
    }

    public struct MapIDType
    {
        public string localID;
        public string remoteID;
        public ushort flags;
        public byte ident;
    }

    public class SDK_util
    {
        // surround a string with apostrophes
        public static string Apo(string str)
        {
            return '\'' + str + '\'';
        }

        // surround a string with parantheses
        public static string Parans(string str)
        {
            return '(' + str + ')';
        }

        // append a second string with a bank '!'
        public static string ApoSub(string mainName, string subName)
        {
            // A null subName leaves the name bare; for example ApoSub("a", "b") gives 'a!b' and
            // ApoSub("a", null) gives 'a'.
            if ((subName != null))
                mainName = mainName + '!' + subName;
            return Apo(mainName);
        }

        // generate a string describing the contents of a datastore map entry
        public static string MapInfo(ref MapIDType mID)
        {
            // Example: localID "L1", remoteID "R2", flags 26 and ident 3 give map=('L1' 'R2' 1A
            // 3), with flags as unpadded uppercase hex.
            return ("map="
          + Parans(Apo(mID.localID) + ' ' + Apo(mID.remoteID) + ' ' + (mID.flags.ToString("X")) + ' ' + mID.ident));
        }

        public static string ItemIDInfo(ref ItemIDType aID, string aName)
        {
            string s;
            // Example: item "5", parent "2" and name "id" give id=(5,2), while a null parent and a
            // null name give just (5).
            s = aID.item;
            if ((aID.parent != null))
                s = s + ',' + aID.parent;
            s = Parans(s);
            if ((aName != null))
                s = aName + '=' + s;
            return s;
        }

	    public static string ItemIDInfo(ref ItemIDType aID)
        {
            return ItemIDInfo(ref aID, null);
        }

        public static void AddCapa(ref string s, string field, string fieldValue)
        {
            // An empty field name adds nothing. A null s becomes empty, so the first entry gets no
            // leading newline. Later entries are separated by "\n", giving for example
            // "a:yes\nb:no".
            if ((field == ""))
                return;
            if ((s == null))
                s = "";
            if ((s != ""))
                s = s + "\n";
            s = s + field + ':' + fieldValue;
        }

        public static void NoField(ref string s, string field)
        {
            AddCapa(ref s, field, "no");
        }

        public static void YesField(ref string s, string field)
        {
            AddCapa(ref s, field, "yes");
        }
    }
}
