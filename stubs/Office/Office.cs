// Stand-in for Outlook's add-in side: the Office command bars (Microsoft.Office.Core). Outlook,
// the host program, cannot run here, so this plain stand-in holds only the members that the
// add-in and its host example call. A toolbar is only data; a button can be clicked through
// Execute, which raises Click.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Core
{
    public enum MsoBarPosition { msoBarLeft = 0, msoBarTop = 1, msoBarRight = 2, msoBarBottom = 3, msoBarFloating = 4 }
    public enum MsoControlType { msoControlButton = 1, msoControlPopup = 10 }
    public enum MsoButtonStyle { msoButtonIcon = 1, msoButtonCaption = 2, msoButtonIconAndCaption = 3 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public class COMAddIn
    {
        public string ProgId { get; set; }
        public object Object { get; set; }
    }

    public class CommandBars : List<CommandBar>
    {
        public CommandBar Add(object Name, object Position, object MenuBar, object Temporary)
        {
            CommandBar bar = new CommandBar { Name = (string)Name, Position = (MsoBarPosition)Position };
            Add(bar);
            return bar;
        }

        public CommandBar this[string name] { get { return this.FirstOrDefault(b => b.Name == name); } }

        /// <summary>The first control with the given Tag on any bar, popups included; Type, Id and Visible are not used.</summary>
        public CommandBarControl FindControl(object Type, object Id, object Tag, object Visible)
        {
            return Find(this.SelectMany(b => b.Controls), (string)Tag);
        }

        private static CommandBarControl Find(IEnumerable<CommandBarControl> controls, string tag)
        {
            foreach (CommandBarControl control in controls)
            {
                CommandBarControl found = control.Tag == tag ? control
                    : control is CommandBarPopup popup ? Find(popup.Controls, tag) : null;
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    public class CommandBar
    {
        public string Name { get; set; }
        public MsoBarPosition Position { get; set; }
        public int RowIndex { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        public bool Visible { get; set; }
        public CommandBarControls Controls { get; } = new CommandBarControls();
    }

    public class CommandBarControls : List<CommandBarControl>
    {
        public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
        {
            CommandBarControl control = (MsoControlType)Type == MsoControlType.msoControlPopup
                ? (CommandBarControl)new CommandBarPopup() : new CommandBarButton();
            Add(control);
            return control;
        }
    }

    public class CommandBarControl
    {
        public string Caption { get; set; }
        public string Tag { get; set; }
    }

    public class CommandBarButton : CommandBarControl
    {
        public MsoButtonStyle Style { get; set; }
        public stdole.IPictureDisp Picture { get; set; }
        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public void Execute()
        {
            bool cancelDefault = false;
            Click?.Invoke(this, ref cancelDefault);
        }
    }

    public class CommandBarPopup : CommandBarControl
    {
        public CommandBarControls Controls { get; } = new CommandBarControls();
    }
}
