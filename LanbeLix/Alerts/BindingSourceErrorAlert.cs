/*
 * Parses WPF "Data Error 4" messages about a RelativeSource FindAncestor binding whose ancestor
 * was not found. The static factory pulls out the ancestor type and level, the path, the data item
 * and the target. Unmatched text falls back to a plain error AlertElement named "Binding Error",
 * while a matched message gets the distinct name "Source Reference Error".
 */
using System.Text.RegularExpressions;

namespace LanbeLix.Alerts
{
    public class BindingSourceErrorAlert : AlertElement
    {
        private BindingSourceErrorAlert() { }

        public string AncestorType { get; private set; }
        public string AncestorLevel { get; private set; }
        public string Path { get; private set; }
        public string DataItem { get; private set; }
        public string TargetElement { get; private set; }
        public string TargetName { get; private set; }
        public string TargetProperty { get; private set; }
        public string TargetPropertyType { get; private set; }


        public static AlertElement CreateAlertFromBindingErrorString(string bindingErrorString)
        {
            // For example, "...AncestorType='ListBox', AncestorLevel='1''.
            // BindingExpression:Path=Items; DataItem=null; target element is 'Grid' (Name='');
            // target property is 'Tag' (type 'Object')" gives AncestorType=ListBox,
            // AncestorLevel="1" (kept as text), Path=Items, DataItem=null and TargetName=null.
            Regex bindingErrorRegEx = new Regex("System\\.Windows\\.Data Error\\: 4 \\: Cannot find source for binding with reference 'RelativeSource FindAncestor, AncestorType='(?<AncestorType>.*?)', AncestorLevel='(?<AncestorLevel>\\d+?)''\\. BindingExpression\\:Path=(?<Path>.+); DataItem=(?<DataItem>.+); target element is '(?<TargetElement>.+)' \\(Name='(?<TargetName>.*)'\\); target property is '(?<TargetProperty>.*)' \\(type '(?<TargetPropertyType>.*)'\\)");

            var match = bindingErrorRegEx.Match(bindingErrorString);
            if (!match.Success)
            {
                return new AlertElement() { AlertType = AlertType.Error, Name = "Binding Error", Description = bindingErrorString };
            }
            else
            {
                string dataItem = match.Groups["DataItem"].Value;
                // WPF prints a missing data item as the literal word null. It is turned into a
                // real null so consumers need not compare strings.
                if (dataItem == "null")
                { dataItem = null; }

                string targetName = match.Groups["TargetName"].Value;
                // An unnamed target element appears as Name=''. The empty capture is stored as
                // null.
                if (targetName == "")
                { targetName = null; }

                return new BindingSourceErrorAlert()
                {
                    Name = "Source Reference Error",
                    Description = bindingErrorString,
                    AlertType = AlertType.Error,
                    AncestorType = match.Groups["AncestorType"].Value,
                    AncestorLevel = match.Groups["AncestorLevel"].Value,
                    Path = match.Groups["Path"].Value,
                    DataItem = dataItem,
                    TargetElement = match.Groups["TargetElement"].Value,
                    TargetName = targetName,
                    TargetProperty = match.Groups["TargetProperty"].Value,
                    TargetPropertyType = match.Groups["TargetPropertyType"].Value
                };
            }
        }
    }
}
