using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common
{
    /// <summary>
    /// A retriever that reads a document from a window's automation tree.
    /// </summary>
    public interface IAutomationDocumentRetreiver
    {
        bool TestRules(IntPtr windowHandle);

        DocumentInfo GetDocumentFromProcess(IntPtr windowHandle);
    }

    /// <summary>
    /// One step of an automation path: a child of the given control type that meets the condition,
    /// if there is one.
    /// </summary>
    public class AutomationNodeRule
    {
        private readonly ControlType _controlType;
        private readonly Func<AutomationElement, bool> _condition;

        public AutomationNodeRule(ControlType controlType, Func<AutomationElement, bool> condition = null)
        {
            _controlType = controlType;
            _condition = condition;
        }

        public bool IsMatch(AutomationElement element) =>
            element.Current.ControlType == _controlType && (_condition == null || _condition(element));
    }

    /// <summary>
    /// Walks from a window's automation root through one matching child per rule. When
    /// searchAllMatchingChildren is set, every matching child is tried in turn; otherwise only the
    /// first.
    /// </summary>
    public class AutomationPath
    {
        private readonly AutomationNodeRule[] _rules;
        private readonly ILogger _logger;
        private readonly bool _searchAllMatchingChildren;

        public AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool searchAllMatchingChildren)
        {
            _rules = rules;
            _logger = logger;
            _searchAllMatchingChildren = searchAllMatchingChildren;
        }

        public bool TestPath(IntPtr windowHandle) => FindLastElement(windowHandle) != null;

        /// <summary>
        /// The text of the path's last element, or null when the path is not there.
        /// </summary>
        public string GetTextValue(IntPtr windowHandle)
        {
            var element = FindLastElement(windowHandle);
            if (element == null)
                return null;
            return ((ValuePattern)element.GetCurrentPattern(ValuePattern.Pattern)).Current.Value;
        }

        private AutomationElement FindLastElement(IntPtr windowHandle)
        {
            var element = Find(AutomationElement.FromHandle(windowHandle), 0);
            if (element == null)
                _logger.LogDebug("Automation path not found in window {WindowHandle}", windowHandle);
            return element;
        }

        private AutomationElement Find(AutomationElement element, int ruleIndex)
        {
            if (ruleIndex == _rules.Length)
                return element;

            var matches = element.FindAll(TreeScope.Children, Condition.TrueCondition).Where(_rules[ruleIndex].IsMatch);
            foreach (var child in _searchAllMatchingChildren ? matches : matches.Take(1))
            {
                var found = Find(child, ruleIndex + 1);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
