using System;

namespace Helper
{
    /// <summary>
    /// A contact that the DB plugin could not process during a sync; the client lists these in its
    /// error log.
    /// </summary>
    public class ContactProcessingError
    {
        public String ContactID { get; set; }
        public String ErrorInformation { get; set; }
        public String FirstName { get; set; }
        public String LastName { get; set; }

        public ContactProcessingError(String contactID = "", String errorInformation = "",
                                String firstName = "", String lastName = "")
        {
            ContactID = contactID;
            ErrorInformation = errorInformation;
            FirstName = firstName;
            LastName = lastName;
        }
    }
}
