using System.Drawing;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

namespace OutlookSharedAddIn
{
    public partial class Connect
    {
        /// <summary>
        /// Implements the OnConnection method of the IDTExtensibility2 interface.
        /// Receives notification that the Add-in is being loaded: hooks the contact events, builds
        /// the toolbar placed from the saved settings, and saves them again when Outlook closes.
        /// </summary>
        /// <param name='application'>Root object of the host application.</param>
        /// <param name='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param name='addInInst'>Object representing this Add-in.</param>
        /// <param name='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
        {
            applicationObject = (Microsoft.Office.Interop.Outlook.Application)application;
            addInInstance = (COMAddIn)addInInst;

            items = applicationObject.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items;
            items.ItemChange += new ItemsEvents_ItemChangeEventHandler(Contact_Change);
            items.ItemRemove += new ItemsEvents_ItemRemoveEventHandler(Contact_Remove);

            Explorer explorer = applicationObject.ActiveExplorer();
            commandBars = explorer.CommandBars;
            AddInToolBar = commandBars.Add("Quarazo", MsoBarPosition.msoBarTop, missing, true);
            // A blank placeholder picture; ConvertImage gives null where it cannot convert.
            stdole.IPictureDisp picture = ConvertImage.Convert(new Bitmap(16, 16));
            toolbarButton = AddButton(AddInToolBar.Controls, "Sync", "1", picture);
            toolDropDown = (CommandBarPopup)AddInToolBar.Controls.Add(MsoControlType.msoControlPopup, missing, missing, missing, true);
            toolDropDown.Caption = "Quarazo";
            toolbarButtons = new CommandBarButton[]
            {
                AddButton(toolDropDown.Controls, "Go to Website", "2", picture),
                AddButton(toolDropDown.Controls, "Status", "3", picture),
                AddButton(toolDropDown.Controls, "Preferences", "4", picture)
            };
            LoadCommandBarSettings();

            ((ExplorerEvents_10_Event)explorer).Close += new ExplorerEvents_10_CloseEventHandler(_Explorer_ExplorerEvents_10_Event_Close);
            ((ApplicationEvents_11_Event)applicationObject).Quit += new ApplicationEvents_11_QuitEventHandler(Connect_Close);
        }

        /// <summary>
        /// Adds a button whose Tag is the request it sends (700 + Tag) when clicked.
        /// </summary>
        private CommandBarButton AddButton(CommandBarControls controls, string caption, string tag, stdole.IPictureDisp picture)
        {
            CommandBarButton button = (CommandBarButton)controls.Add(MsoControlType.msoControlButton, missing, missing, missing, true);
            button.Caption = caption;
            button.Tag = tag;
            button.Style = MsoButtonStyle.msoButtonIconAndCaption;
            button.Picture = picture;
            button.Click += new _CommandBarButtonEvents_ClickEventHandler(toolbarButton_Click);
            return button;
        }
    }
}
