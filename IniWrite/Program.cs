using System.Linq;
using VDAValidationTool;

namespace IniWrite
{
    /// <summary>
    /// Writes entries into an ini file that VDAValidationTool may not write itself: it starts this
    /// program elevated with the file's path as the first argument and each further argument one
    /// "[section]key=value" entry.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
                return 1;

            new IniFile(args[0]).Write(args.Skip(1).ToArray());
            return 0;
        }
    }
}
