/*
 * Carries a caller's file path, member name and line number, which LogCurrentContext pushes onto
 * the Serilog log context as a destructured property.
 */
namespace Braretec.Logging
{
    public class ContextInfo
    {
        public ContextInfo(string fileName, string memberName, int lineNumber)
        {
            FileName = fileName;
            MemberName = memberName;
            LineNumber = lineNumber;
        }

        public string FileName { get; set; }
        public string MemberName { get; set; }
        public int LineNumber { get; set; }
    }
}
