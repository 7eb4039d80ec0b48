// Stand-in for the hidden string table of the program's hiding layer. The strings stay hidden:
// nothing here decodes them, and each lookup answers its string's number as text, so the program
// shows that key where the hidden text would be.
namespace ML2Mini.Properties
{
    internal static class StringLookup
    {
        internal static string GetString(int id)
        {
            return id.ToString();
        }
    }
}
