// Stand-in for UIAComWrapper (Windows UI Automation, not served): element trees are held in memory,
// one per window handle, as a test or a run sets them up.
using System.Collections;
using System.Collections.Concurrent;

namespace UIAComWrapper
{
    public sealed class ControlType
    {
        public static readonly ControlType Pane = new();
        public static readonly ControlType Button = new();
        public static readonly ControlType ToolBar = new();
        public static readonly ControlType Group = new();
        public static readonly ControlType Edit = new();

        private ControlType()
        {
        }
    }

    public enum TreeScope
    {
        Children
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new();
    }

    public class AutomationElement
    {
        private static readonly ConcurrentDictionary<IntPtr, AutomationElement> Windows = new();
        private readonly List<AutomationElement> _children;
        private readonly string _value;

        public AutomationElement(ControlType controlType, string name = "", string value = null, params AutomationElement[] children)
        {
            Current = new AutomationElementInformation(controlType, name);
            _value = value;
            _children = children.ToList();
        }

        public AutomationElementInformation Current { get; }

        /// <summary>Sets the element tree of a window; null removes it.</summary>
        public static void SetWindow(IntPtr windowHandle, AutomationElement root)
        {
            if (root == null)
                Windows.TryRemove(windowHandle, out _);
            else
                Windows[windowHandle] = root;
        }

        public static AutomationElement FromHandle(IntPtr windowHandle) =>
            Windows.TryGetValue(windowHandle, out var root)
                ? root
                : throw new ElementNotAvailableException($"No window with handle {windowHandle}.");

        /// <summary>
        /// This stub ignores the scope and condition and always returns the element's direct
        /// children. UI Automation instead searches the scope it is given and returns only the
        /// elements that match the condition.
        /// </summary>
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) => new(_children);

        public object GetCurrentPattern(AutomationPattern pattern) =>
            _value != null && pattern == ValuePattern.Pattern
                ? new ValuePattern(_value)
                : throw new InvalidOperationException($"Pattern {pattern} is not supported by this element.");

        public readonly struct AutomationElementInformation(ControlType controlType, string name)
        {
            public ControlType ControlType { get; } = controlType;
            public string Name { get; } = name;
        }
    }

    public class AutomationElementCollection(IReadOnlyList<AutomationElement> elements) : IEnumerable<AutomationElement>
    {
        public IEnumerator<AutomationElement> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class AutomationPattern(string name)
    {
        public override string ToString() => name;
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new("ValuePattern");

        public ValuePattern(string value) => Current = new ValuePatternInformation(value);

        public ValuePatternInformation Current { get; }

        public readonly struct ValuePatternInformation(string value)
        {
            public string Value { get; } = value;
        }
    }

    public class ElementNotAvailableException(string message) : Exception(message);
}
