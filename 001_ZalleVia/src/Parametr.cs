namespace ZalleVia
{
    /// <summary>
    /// Definicja parametru z tabeli PARAMETRY: nazwa, rodzaj (kolumna z wartością) i wartość domyślna.
    /// </summary>
    public class Parametr
    {
        public string nazwa;
        /// <summary>
        /// 0 - logiczny, 1 - liczba całkowita, 2 - liczba zmiennoprzecinkowa, 3 - napis, 4 - długi napis (blob)
        /// </summary>
        public int rodzaj;
        public object def;
    }
}
