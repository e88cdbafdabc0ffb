/*
 * Holds a person and its id with display texts for name, errors, warnings and refsid, all set only
 * at initialization.
 */
namespace PriviLin
{
    public class ResultItem
    {
        public int PersonId { get; init; }
        public KasPerson Person { get; init; }
        public string Name { get; init; } = "";
        public string Errors { get; init; } = "";
        public string Warnings { get; init; } = "";
        public string Refsid { get; init; } = "";
    }
}
