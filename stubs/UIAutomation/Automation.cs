// Stand-in for UI Automation (System.Windows.Automation) off Windows. X tells nothing of the controls
// inside other programs' windows, so the focused element is the focused control of this process's own
// Windows Forms windows: a text box is an Edit, anything else (or another program in front) a Pane.
using System.Windows.Forms;

namespace System.Windows.Automation
{
    public sealed class ControlType
    {
        public static readonly ControlType Edit = new ControlType(), Document = new ControlType(), Pane = new ControlType();
    }

    public sealed class AutomationElement
    {
        public struct AutomationElementInformation { public ControlType ControlType { get; internal set; } }
        public AutomationElementInformation Current { get; private set; }

        public static AutomationElement FocusedElement
        {
            get
            {
                Control control = Form.ActiveForm;
                while (control is ContainerControl container && container.ActiveControl != null) control = container.ActiveControl;
                return new AutomationElement { Current = new AutomationElementInformation { ControlType = control is TextBoxBase ? ControlType.Edit : ControlType.Pane } };
            }
        }
    }
}
