/*
 * Holds a bracketed placeholder pattern and the keys of its named groups; each key must equal a
 * group name in the pattern.
 */
namespace Fenbeno.Connectors.SelriTo.Configuration
{
    internal static class RegExConstants
    {
        internal const string RegexPattern =
            @"\[@(?<section>\w+)"
            +@"(\.(?<action>\w+)"
            +@"((?<propertyPath>(\.\w+(\.\w+)*))|(?<execParams>.@((~\w+(\.\w+)*)|(\.\w+(\.\w+)*))))|" // for exec params evaluation and for property path
            +@"\s*(?<num>(([+]|[-])\s*\d+\s*)))?\]";                                                   // for page advancement evaluation

        internal const string ExecParams = "execParams";
        internal const string Section = "section";
        internal const string ActionName = "action";
        internal const string PropertyPath = "propertyPath";
        internal const string Numbers = "num";

        internal const string Results = ".@~";
        internal const string Content = ".@.";
        internal const string CurrentDoc = ".@~Doc.";
        internal const string AllDocs = ".@~Doc.All";
    }
}
