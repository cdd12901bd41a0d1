/*
 * Plain holder pairing an integer Id with a Kod string.
 */
namespace ZalleVia {
    public class Result {
        public int Id { get; set; }
        public string Kod { get; set; }

        public Result() { }
    }
}
