// Stand-in for the melinked_data library, which no registry serves: the known values the
// console reads.
namespace melinked_data
{
    public static class KnownValues
    {
        // The VIAF index of the Library of Congress name authority file (NACO).
        public const string VIAF_INDEX_LC_NACO = "LC";
    }
}
