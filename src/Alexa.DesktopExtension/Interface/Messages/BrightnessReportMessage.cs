/*
 * Message reporting a brightness value, whether the operation succeeded, and which of three
 * ReportType cases applies.
 */
namespace Reaver.Core.Interface
{
    public sealed class BrightnessReportMessage : CoreMessage
    {
        public enum ReportType
        {
            Get,
            SetByCloud,
            SetByLocal
        }

        public double Brightness { get; set; }
        public bool IsSuccess { get; set; }
        public ReportType Type { get; set; }
    }
}
