using System.Data;

namespace ZalleVia.Interfaces;

/// <summary>
/// Replaces keywords in text using translations from the table given by aTableId, inside the
/// supplied transaction.
/// </summary>
public interface ISRFunction
{
    /// <summary>
    /// Szuka i zastępuje słowa kluczowe w napisach
    /// </summary>
    /// <param name="aTableId">Id tabeli z tłumaczeniami</param>
    /// <param name="aStr">tłumaczony napis</param>
    /// <param name="aKeyword">słowo kluczowe do zastąpienia</param>
    /// <param name="t">transakcja dla obiektu bazodanowego</param>
    public string SRFunction(int aTableId, string aStr, string aKeyword, IDbTransaction t);
}
