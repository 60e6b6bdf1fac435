// Stand-in for the EA host's COM interop assembly, with only the members this project calls.
// On Windows the host's own Interop.EA.dll takes its place.
namespace EA
{
    public interface App
    {
        Repository Repository { get; }
    }

    public interface Repository
    {
        void WriteOutput(string name, string text, int id);
    }
}
