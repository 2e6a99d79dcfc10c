// Stand-in for UI Automation (System.Windows.Automation) off Windows. X tells nothing of the controls
// inside other programs' windows, so the focused element is the focused control of this process's own
// Windows Forms windows: a text box is an Edit with a value pattern (read-only or not), anything else
// (or another program in front) a Pane.
using System.Windows.Forms;

namespace System.Windows.Automation
{
    public sealed class ControlType
    {
        public static readonly ControlType Edit = new ControlType(), Document = new ControlType(), Pane = new ControlType();
    }

    public sealed class AutomationPattern { }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public struct ValuePatternInformation { public bool IsReadOnly { get; internal set; } }
        public ValuePatternInformation Current { get; internal set; }
    }

    public sealed class AutomationElement
    {
        ValuePattern value;
        public struct AutomationElementInformation { public ControlType ControlType { get; internal set; } }
        public AutomationElementInformation Current { get; private set; }

        public static AutomationElement FocusedElement
        {
            get
            {
                Control control = Form.ActiveForm;
                while (control is ContainerControl container && container.ActiveControl != null) control = container.ActiveControl;
                var box = control as TextBoxBase;
                return new AutomationElement { Current = new AutomationElementInformation { ControlType = box != null ? ControlType.Edit : ControlType.Pane },
                    value = box != null ? new ValuePattern { Current = new ValuePattern.ValuePatternInformation { IsReadOnly = box.ReadOnly } } : null };
            }
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == ValuePattern.Pattern ? value : null;
            return patternObject != null;
        }
    }
}
