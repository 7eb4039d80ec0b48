// Stand-in for the program's hidden resources (the protocol descriptions handed to the protocol
// manager). They stay hidden: nothing here decodes them, and each member answers its own name, so
// the program shows that key where the hidden resource would be.
namespace ML2Mini.Properties
{
    internal class Resources
    {
        internal static string Sm4JL2H9y => nameof(Sm4JL2H9y);

        internal static string Ig0nUCiWn()
        {
            return nameof(Ig0nUCiWn);
        }

        internal static string FP6lm4GIl()
        {
            return nameof(FP6lm4GIl);
        }
    }
}
