/*
 * Parses WPF "Data Error 40" binding path messages into an alert with the missing path, source
 * object and target details pulled out. The private constructor means instances come only from the
 * static factory. Text that does not fit the pattern still becomes an error alert, but as a plain
 * AlertElement, so callers must type-check before reading the extra properties.
 */
using System.Text.RegularExpressions;

namespace LanbeLix.Alerts
{
    public class BindingErrorAlert : AlertElement
    {
        private BindingErrorAlert() { }

        public string Path { get; private set; }
        public string Object { get; private set; }
        public string TargetElement { get; private set; }
        public string TargetElementName { get; private set; }
        public string TargetProperty { get; private set; }
        public string PropertyType { get; private set; }

        public static AlertElement CreateAlertFromBindingErrorString(string bindingErrorString)
        {
            // For example, "...path error: 'Foo' property not found on 'object' ''Person'
            // (HashCode=1)'. BindingExpression:Path=Foo; DataItem='Person' (HashCode=1); target
            // element is 'TextBlock' (Name=''); target property is 'Text' (type 'String')" gives
            // Path=Foo, Object=Person, TargetElementName="". A dotted binding path fails the \w+
            // after "Path=".
            Regex bindingErrorRegEx = new Regex("System\\.Windows\\.Data Error\\: 40 \\: BindingExpression path error\\: '(?<Path>.*?)' property not found on '\\w+' ''(?<Object>.*?)' \\(HashCode=\\d+\\)'\\. BindingExpression\\:Path=\\w+; DataItem='\\w+' \\(HashCode=\\d+\\); target element is '(?<TargetElement>\\w+)' \\(Name='(?<TargetElementName>\\w*)'\\); target property is '(?<TargetProperty>\\w+)' \\(type '(?<PropertyType>.+)'\\)");

            var match = bindingErrorRegEx.Match(bindingErrorString);
            // On no match, the fallback keeps the same name, type and full message, so the alert
            // is still shown.
            if (!match.Success)
            {
                return new AlertElement() { AlertType = AlertType.Error, Name = "Binding Error", Description = bindingErrorString };
            }
            else
            {
                return new BindingErrorAlert()
                {
                    Name = "Binding Error",
                    Description = bindingErrorString,
                    AlertType = AlertType.Error,
                    Path = match.Groups["Path"].Value,
                    Object = match.Groups["Object"].Value,
                    TargetElement = match.Groups["TargetElement"].Value,
                    TargetElementName = match.Groups["TargetElementName"].Value,
                    TargetProperty = match.Groups["TargetProperty"].Value,
                    PropertyType = match.Groups["PropertyType"].Value
                };
            }
        }
    }
}
