using System.IO;
namespace SyviRix
{
    /// <summary>
    /// Reports a failure tied to a Code string, and stays catchable as an IOException.
    /// </summary>
    internal sealed class TrialMotorException : IOException
    {
        internal readonly string Code;
        internal TrialMotorException(string code, string message) : base(message) { Code = code; }
    }
}
