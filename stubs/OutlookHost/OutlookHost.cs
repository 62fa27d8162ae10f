// Host example standing in for Outlook itself: it does Outlook's part as the host program of the
// add-in, and no more. It creates the Outlook stand-in application, creates the add-in by its
// ProgId and connects it, then does what its arguments say, in order:
//   click <Tag>      clicks the toolbar button with that Tag
//   change <name>    saves the contact with that full name again, as after an edit
//   remove <name>    deletes the contact with that full name
// and at the end closes the explorer and shuts the add-in down.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

class OutlookHost
{
    const string AddInProgId = "OutlookSharedAddIn.Connect";

    static int Main(string[] args)
    {
        Application outlook = new Application();
        IDTExtensibility2 addIn = (IDTExtensibility2)Activator.CreateInstance(FindAddIn(AddInProgId));
        Array custom = new object[0];
        addIn.OnConnection(outlook, ext_ConnectMode.ext_cm_Startup, new COMAddIn { ProgId = AddInProgId, Object = addIn }, ref custom);
        addIn.OnStartupComplete(ref custom);

        int result = 0;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            if (args[i] == "click")
            {
                CommandBarButton button = outlook.ActiveExplorer().CommandBars.FindControl(null, null, value, null) as CommandBarButton;
                button?.Execute();
                result |= Report(button != null, "click " + value);
            }
            else
            {
                ContactItem contact = outlook.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts)
                    .Items.Cast<ContactItem>().FirstOrDefault(c => c.FullName == value);
                if (contact != null && args[i] == "change")
                    contact.Save();
                else if (contact != null && args[i] == "remove")
                    contact.Delete();
                result |= Report(contact != null && (args[i] == "change" || args[i] == "remove"), args[i] + " " + value);
            }
        }

        outlook.ActiveExplorer().Close();
        addIn.OnBeginShutdown(ref custom);
        addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        return result;
    }

    static int Report(bool done, string what)
    {
        Console.WriteLine((done ? "done: " : "not found: ") + what);
        return done ? 0 : 1;
    }

    /// <summary>
    /// Outlook finds a registered add-in through COM; here the add-in is the class in the
    /// host's folder that carries the ProgId.
    /// </summary>
    static Type FindAddIn(string progId)
    {
        foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
        {
            try
            {
                Type type = Assembly.LoadFrom(file).GetExportedTypes()
                    .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
                if (type != null)
                    return type;
            }
            catch (System.Exception)
            {
            }
        }
        throw new TypeLoadException("No add-in with ProgId " + progId);
    }
}
