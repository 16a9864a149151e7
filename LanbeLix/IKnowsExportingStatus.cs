/*
 * Contract for an object whose exporting flag can be read and set.
 */
namespace LanbeLix
{
    public interface IKnowsExportingStatus
    {
        bool IsExporting { get; set; }
    }
}
