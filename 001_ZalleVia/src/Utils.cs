using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Security;

namespace ZalleVia;

public static class Utils
{
    /// <summary>
    /// Wraps XmlSerializer for string round trips; Deserialize needs a parameterless constructor on
    /// T because of the new() constraint.
    /// </summary>
    public static class Xml
    {
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="XmlException"></exception>
        /// <exception cref="SecurityException"></exception>
        public static T Deserialize<T>(string xml) where T : new()
        {

            // CheckCharacters is off so control characters that are not legal XML are read instead
            // of raising XmlException.
            var settings = new XmlReaderSettings
            {
                CheckCharacters = false
            };

            var reader = XmlReader.Create(new StringReader(xml), settings);

            var serializer = new XmlSerializer(typeof(T));

#pragma warning disable CA2300, CA2301 // Nie używaj zawodnych, zaufanych metod serializacji
            // XmlSerializer throws InvalidOperationException when the XML does not match T; the
            // inner exception holds the parse detail.
            return (T)serializer.Deserialize(reader);
#pragma warning restore CA2300, CA2301 // Nie używaj zawodnych, zaufanych metod serializacji
        }

        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="SecurityException"></exception>
        public static string Serialize(object o)
        {
            // Hands off to a Serialize extension method defined elsewhere in the library.
            return o.Serialize();
        }

    }

    public static class String
    {
        /// <summary>
        /// Joins street, house and flat numbers; a blank part is dropped, e.g. ("Polna", "5", "3")
        /// gives "Polna 5/3" and ("Polna", "5", "") gives "Polna 5".
        /// </summary>
        public static string FormatAdres(string adres, string dom, string mieszkanie)
        {
            if (!string.IsNullOrWhiteSpace(dom) && !string.IsNullOrWhiteSpace(mieszkanie))
            {
                return $"{adres} {dom}/{mieszkanie}".Trim();
            }
            else if (string.IsNullOrWhiteSpace(dom))
            {
                // Reached when the house number is blank, so the flat number, which may also be
                // blank, stands after the street on its own.
                return (adres + " " + mieszkanie).Trim();
            }
            else
            {
                return (adres + " " + dom).Trim();
            }
        }

        /// <summary>
        /// Funkcja wylicza prawidłową formę słowa odmienianego przez liczby.<br/>
        /// </summary>
        /// <param name="aIle">Liczba</param>
        /// <param name="aWersja1">Wartość jedności np. "dzień"</param>
        /// <param name="aWersja234">Wartość 2, 3 i 4 np. "dni". Jeśli nie podano, używa wersji 1</param>
        /// <param name="aWersja5">Wartość 5, 6, 7, 8, 9 i 0 np. "dni". Jeśli nie podano, używa wersji 234</param>
        /// <param name="aDolacz">W odpowiedzi jest na początku łańcucha liczba. Parameter opcjonalny (default: true)</param>
        /// <returns>łańcuch z prawidłową formą słowa i ewentualnie liczbą na początku (jeśli aDolacz = true)</returns>

        public static string Odmien(int aIle, string aWersja1, string aWersja234 = "", string aWersja5 = "", bool aDolacz = true)
        {
            string wynik = aDolacz ? $"{aIle} " : "";

            // Each missing form falls back to the one before it, so passing only aWersja1 gives
            // the same word for every number.
            aWersja234 = string.IsNullOrWhiteSpace(aWersja234) ? aWersja1 : aWersja234;
            aWersja5 = string.IsNullOrWhiteSpace(aWersja5) ? aWersja234 : aWersja5;

            // bez modulo (liczby ujemne)
            int bezwzgledna = Math.Abs(aIle);

            // Only exactly 1 takes the singular; 21, 31 or 101 fall through to the plural of five,
            // as Polish grammar requires.
            if (bezwzgledna == 1)
            {
                wynik = wynik + aWersja1;
            }
            else if (bezwzgledna % 10 == 2 || bezwzgledna % 10 == 3 || bezwzgledna % 10 == 4)
            {
                // Numbers ending in 12, 13 and 14 take the five form despite their last digit,
                // e.g. 22 gives "dni" from aWersja234 but 12 gives aWersja5.
                if ((bezwzgledna % 100 != 12) && (bezwzgledna % 100 != 13) && (bezwzgledna % 100 != 14))
                {
                    wynik = wynik + aWersja234;
                }
                else
                {
                    wynik = wynik + aWersja5;
                }
            }
            else
            {
                wynik = wynik + aWersja5;
            }
            return wynik;
        }

        /// <summary>
        /// Fetches a substring from the string and removes the resultant substring from the input string
        /// </summary>
        /// <param name="aStr">string to be separated</param>
        /// <param name="aSeparator">separator string</param>
        /// <returns>The fetched substring</returns>  
        /// <example>
        /// <para>
        /// str1 = "first, second, third" 
        /// str2 = FetchStr(ref str1, ",");
        /// Result: str2 = "first", str1 = " second, third"
        /// </para>
        /// </example>

        public static string FetchStr(ref string aStr, string aSeparator)
        {
            // Null or empty input gives an empty result and leaves aStr unchanged.
            if (string.IsNullOrEmpty(aStr))
                return string.Empty;

            string wynik = aStr;

            if (string.IsNullOrEmpty(aSeparator))
            {
                aStr = string.Empty;
                return wynik;
            }

            int pos = aStr.IndexOf(aSeparator);

            // With no separator found, the whole remaining text is returned and aStr is emptied,
            // so repeated calls end the loop.
            if (pos == -1)
            {
                aStr = string.Empty;
                return wynik;
            }

            wynik = aStr.Left(pos);
            // The separator itself is removed together with the fetched part, e.g. "a, b" with ","
            // leaves " b".
            aStr = aStr.Remove(0, pos + aSeparator.Length);
            return wynik;
        }

        /// <summary>
        /// Fetches a substring from the string but doesn't remove the resultant substring from the input string
        /// </summary>
        /// <param name="aStr">string to be separated</param>
        /// <param name="aSeparator">separator string</param>
        /// <returns>The fetched substring</returns>
        /// <example>
        /// <para>
        /// str1 = "first, second, third" 
        /// str2 = FetchStr2(str1, ",");
        /// Result: str2 = "first", str1 = "first, second, third"
        /// </para>
        /// </example>

        public static string FetchStr2(string aStr, string aSeparator)
        {
            // aStr is passed by value here, so the caller's string is not consumed.
            return FetchStr(ref aStr, aSeparator);
        }

        /// <summary>
        /// Takes whole separator-delimited words from the front of aStr while the joined text stays
        /// shorter than aMaxLength, and removes them from aStr.
        /// </summary>
        public static string FetchWords(ref string aStr, int aMaxLength, string aSeparator)
        {
            string wynik = string.Empty;

            if (string.IsNullOrEmpty(aStr))
            {
                return wynik;
            }

            // The test is strictly shorter, so text exactly aMaxLength long goes on to the
            // splitting steps.
            if (aStr.Length < aMaxLength)
            {
                wynik = aStr;
                aStr = string.Empty;
                return wynik;
            }

            if (string.IsNullOrEmpty(aSeparator))
            {
                wynik = aStr.Left(aMaxLength);
                aStr = aStr.Delete(0, aMaxLength);
                return wynik;
            }

            wynik = FetchStr2(aStr, aSeparator);

            // A first word longer than the limit is cut at aMaxLength characters, since no whole
            // word would fit.
            if (wynik.Length > aMaxLength)
            {
                wynik = aStr.Left(aMaxLength);
                aStr = aStr.Remove(0, aMaxLength);
                return wynik;
            }

            wynik = FetchStr(ref aStr, aSeparator);

            // Peeks at the next word with FetchStr2 before consuming it, so a word that would
            // reach the limit stays in aStr for the next call.
            while ((!string.IsNullOrWhiteSpace(aStr)) && (wynik + aSeparator + FetchStr2(aStr, aSeparator)).Length < aMaxLength)
            {
                wynik = wynik + aSeparator + FetchStr(ref aStr, aSeparator);
            }
            return wynik;
        }

        public static string CombinePathFileAlias(string path, string file)
        {
            // With either part blank the two are joined without a backslash; a null path or file
            // throws on Trim.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(file))
            {
                return path.Trim() + file.Trim();
            }
            else
            {
                return IO.IncludeTrailingBackslash(path) + file.Trim();
            }
        }


    }

    public static class StringList
    {
        /// <summary>
        /// Pobierz wartość typu 'klucz=wartość' z listy zawierającej znaki nowego wiersza '\r'
        /// </summary>
        /// <param name="list">lista</param>
        /// <param name="key">klucz</param>
        /// <param name="def">wartość domyślna zwracana gdy nie znaleziono klucza (default: pusty łańcuch)</param>
        /// <returns>wartość dla klucza lub wartość domyślna (gdy nie znaleziono klucza)</returns>
        public static string ValueNL(string list, string key, string def = "")
        {
            if ((string.IsNullOrEmpty(list)) || (string.IsNullOrEmpty(key)))
            {
                return def;
            }

            // Matching is a plain substring search, so key "id" also matches inside "userid=", and
            // only the first hit counts.
            int startPos = list.IndexOf(key + "=");
            if (startPos == -1)
            {
                return def;
            }

            // Skips the key and the '=' sign; the value runs to the next '\r' or to the end of the
            // list.
            string tmp = list.Substring(startPos + key.Length + 1);

            int endPos = tmp.IndexOf('\r');

            if (endPos == -1)
            {
                return tmp;
            }

            return tmp[..endPos];
        }

        /// <summary>
        /// Pobierz wartość typu 'klucz=wartość' z listy kluczy i wartości oddzielonych przecinkiem
        /// </summary>
        /// <param name="list">lista</param>
        /// <param name="key">klucz</param>
        /// <param name="def">wartość domyślna zwracana gdy nie znaleziono klucza (default: pusty łańcuch)</param>
        /// <returns>wartość dla klucza lub wartość domyślna (gdy nie znaleziono klucza)</returns>
        public static string ValueCM(string list, string key, string def = "")
        {
            if ((string.IsNullOrEmpty(list)) || (string.IsNullOrEmpty(key)))
            {
                return def;
            }

            int startPos = list.IndexOf(key + "=");
            if (startPos == -1)
            {
                return def;
            }

            // Values may not contain commas here, as the first comma after the key ends the value.
            string tmp = list.Substring(startPos + key.Length + 1);

            int endPos = tmp.IndexOf(",");

            if (endPos == -1)
            {
                return tmp;
            }

            return tmp[..endPos];
        }


        /// <summary>
        /// Builds a SQL IN list body: each comma-separated item is trimmed, its single quotes
        /// doubled and the item quoted, e.g. "a, O'B" gives 'a','O''B'.
        /// </summary>
        public static string InList(string commaText)
        {
            if (string.IsNullOrWhiteSpace(commaText))
                return "";

            return string.Join(",",
                                Array.ConvertAll(commaText.Split(','), x => "'" + x.Trim().Replace("'", "''") + "'")
                              );
        }

        public static Dictionary<string, string> ToDictionaryNL(string list)
        {

            Dictionary<string, string> result = [];

            if (string.IsNullOrWhiteSpace(list))
                return result;

            // Splits only on "\r\n"; lines ending with a bare '\n' stay joined into one item.
            string[] lista = list.Split("\r\n");

            foreach (string item in lista)
            {
                if (string.IsNullOrWhiteSpace(item))
                    continue;

                int p = item.IndexOf('=');

                // An item without '=' or starting with '=' is stored whole as a key with an empty
                // value; a later duplicate key overwrites an earlier one.
                if (p > 0)
                {
                    result[item[..p]] = item[(p + 1)..];
                }
                else
                {
                    result[item] = "";
                }
            }

            return result;
        }


        public static Dictionary<string, string> ToDictionaryCM(string list)
        {
            Dictionary<string, string> result = [];

            if (string.IsNullOrWhiteSpace(list))
                return result;


            using Microsoft.VisualBasic.FileIO.TextFieldParser parser = new(new StringReader(list));
            parser.Delimiters = new string[] { "," };
            parser.HasFieldsEnclosedInQuotes = true;

            // Only the first line of the list is read; quoted fields may hold commas and are
            // returned without their quotes.
            string[] lista = parser.ReadFields();

            foreach (string item in lista)
            {
                if (string.IsNullOrWhiteSpace(item))
                    continue;

                int p = item.IndexOf('=');

                if (p > 0)
                {
                    result[item[..p]] = item[(p + 1)..];
                }
                else
                {
                    result[item] = "";
                }
            }

            return result;
        }

    }

    public static class Log
    {
        /// <summary>
        /// Builds "[thread] H:mm:ss.fff message (member() in file:line)" ending in CRLF; sender and
        /// logLevel are not used in the text.
        /// </summary>
        public static string FormatLogMessage(object sender, string message, int logLevel, int line, string path, string name) =>
            "[" + Thread.CurrentThread.ManagedThreadId.ToString() + "] "
                    + DateTime.Now.ToString("H:mm:ss.fff")
                    + " " + message
                    + " (" + name.ToString() + "() in " + Path.GetFileName(path) + ":" + line.ToString() + ")" + "\r\n";
    }

    public static class IO
    {
        public static string IncludeTrailingBackslash(string path)
        {
            // Collapses any trailing backslashes to exactly one; a null path yields a lone "\".
            return path?.TrimEnd('\\') + @"\";
        }

        /// <summary>
        /// Zastąp niedozwolone znaki w nazwie pliku
        /// </summary>
        /// <param name="filename">nazwa pliku</param>
        /// <param name="rep">znak, którym mają być zastąpione znaki niedozwolone. Default: '_'</param>
        /// <returns>nazwa pliku z zastąpionymi znakami niedozwolonymi</returns>
        public static string ReplaceInvalidCharsInFilename(string filename, char rep = '_')
        {
            if (string.IsNullOrEmpty(filename))
                return filename;

            // Tab is replaced too; other control characters and reserved names are left as they
            // are.
            char[] invalids = { '/', '\\', ':', '*', '?', '\"', '<', '>', '|', '\u0009' };
            string result = filename;

            foreach (char c in invalids)
            {
                result = result.Replace(c, rep);
            }

            return result;
        }
    }

    public static class Env
    {
        /// <summary>
        /// Wszystkei parametry wywołania programu
        /// </summary>
        /// <returns>wszystkie parametry jako łańcuch znakowy</returns>
        public static string Przelaczniki()
        {
            string result = "";
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length != 0)
            {
                // Index 0 is the program itself, so only the switches after it are joined.
                for (int i = 1; i < args.Length; i++)
                {
                    result += args[i] + " ";
                }
            }
            return result.Trim();
        }

        /// <summary>
        /// Czy wystąpił dany prametr z linii wywołania programu
        /// </summary>
        /// <param name="name">parametr</param>
        /// <returns>true/false - czy występuje</returns>
        public static bool JestPrzelacznik(string name)
        {
            string[] args = Environment.GetCommandLineArgs();

            if (args.Length != 0)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    // Comparison ignores case and matches "-name" alone or "-name=value".
                    if (args[i].ToLower().Equals("-" + name.ToLower()) || args[i].ToLower().StartsWith("-" + name.ToLower() + "="))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Wartość parametru po znaku '='
        /// </summary>
        /// <param name="name">parametr</param>
        /// <param name="def">wartość domyślna jeśli nie znaleziono parametru</param>
        /// <returns></returns>
        public static string WartoscPrzelacznika(string name, string def = "")
        {
            string result = "";
            string[] args = Environment.GetCommandLineArgs();

            if (args.Length != 0)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i].ToLower().StartsWith("-" + name.ToLower() + "="))
                    {
                        // The value is everything after the first '=', with one pair of
                        // surrounding quotes removed.
                        result = args[i][(args[i].IndexOf("=") + 1)..];
                        if (result.StartsWith("\"") && result.EndsWith("\""))
                        {
                            result = result[1..^1];
                        }

                        return result.Trim();
                    }
                }
            }
            return def;
        }

        /// <summary>
        /// Łączy parametry programu w łańcuch identyczny z parametrami dla programu uruchomionego w linii poleceń
        /// </summary>
        /// <param name="args">krotki składające się z unazwy parametru oraz wartości</param>
        /// <returns>łańcuch parametrów postaci: paramname="wartosc paramnametru" [paramname="wartość parametru" [...]]</returns>
        public static string BuildArgs(params (string, string)[] args)
        {
            if (args.Length == 0)
                return string.Empty;

            System.Text.StringBuilder result = new();

            foreach (var tuple in args)
            {
                // Only values with spaces are quoted; quotes inside a value are not escaped and a
                // null value throws.
                if (tuple.Item2.Contains(" "))
                {
                    result.Append($"-{tuple.Item1}=\"{tuple.Item2}\" ");
                }
                else
                {
                    result.Append($"-{tuple.Item1}={tuple.Item2} ");
                }
            }

            return result.ToString().Trim();
        }

        /// <summary>
        /// Synchroniczne uruchomienie zewnętrznego procesu
        /// </summary>
        /// <param name="exe">ścieżka do pliku wykonywalnego procesu</param>
        /// <param name="args">parametry dla procesu</param>
        /// <param name="input">dane wejściowe dla procesu</param>
        /// <param name="output">dane wyjściowe z procesu</param>
        /// <param name="error">ewentualne informacje o błędzie</param>
        /// <param name="timeout">czas oczekiwania na wyjście z procesu w milisekundach (Default: -1 - bez limtu czasu) </param>
        /// <returns>Kod wyjściowy wykonywanej z parametrami na wejściu i rezultatami na wyjściu</returns>
        public static int RunConsoleApp(string exe, string args, string input, out string output, out string error, int timeout = -1)
        {
            // Zero is treated as no limit, like -1, so WaitForExit and WaitOne block until done.
            if (timeout == 0)
                timeout = -1;

            int wynik = -1;
            output = string.Empty;
            error = string.Empty;

            if (!File.Exists(exe))
            {
                error = "Nie można odnaleźć pliku \"" + exe + "\"";
            }
            else
            {
                try
                {
                    using System.Diagnostics.Process processLocal = new();
                    processLocal.StartInfo.FileName = exe;
                    processLocal.StartInfo.Arguments = args;
                    processLocal.StartInfo.UseShellExecute = false;
                    processLocal.StartInfo.CreateNoWindow = true;
                    // Standard input is redirected only when there is data to send; otherwise the
                    // child inherits it.
                    processLocal.StartInfo.RedirectStandardInput = !string.IsNullOrEmpty(input);
                    processLocal.StartInfo.RedirectStandardOutput = true;
                    processLocal.StartInfo.RedirectStandardError = true;

                    System.Text.StringBuilder sboutput = new();
                    System.Text.StringBuilder sberror = new();

                    using AutoResetEvent outputWaitHandle = new(false);
                    using AutoResetEvent errorWaitHandle = new(false);
                    // Collect the output lines and signal the event when the stream ends.
                    processLocal.OutputDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            outputWaitHandle.Set();
                        }
                        else
                        {
                            sboutput.AppendLine(e.Data);
                        }
                    };
                    processLocal.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            errorWaitHandle.Set();
                        }
                        else
                        {
                            sberror.AppendLine(e.Data);
                        }
                    };

                    if (processLocal.Start())
                    {
                        // Start the asynchronous read of the output streams before the input is
                        // written, so a child that writes while it reads cannot fill its output
                        // pipe and block the write.
                        processLocal.BeginOutputReadLine();
                        processLocal.BeginErrorReadLine();

                        if (!string.IsNullOrEmpty(input))
                        {
                            try
                            {
                                var data = System.Text.Encoding.UTF8.GetBytes(input);
                                processLocal.StandardInput.BaseStream.Write(data);
                                processLocal.StandardInput.BaseStream.Flush();
                                // Closing the stream sends end of input, so a child reading to the
                                // end can finish.
                                processLocal.StandardInput.BaseStream.Close();
                            }
                            catch (Exception ex)
                            {
                                error = ex.Message;
                                // On a write failure the process is killed and waited for, then
                                // the method returns -1.
                                try
                                {
                                    processLocal.Kill();
                                }
                                catch { }
                                processLocal.WaitForExit();
                                return wynik;
                            }

                        }

                        // Each wait may use the full timeout, so the total wait can reach three
                        // times the value; the null-data signals confirm both streams are fully
                        // read before ExitCode is taken.
                        if (processLocal.WaitForExit(timeout) &&
                            outputWaitHandle.WaitOne(timeout) &&
                            errorWaitHandle.WaitOne(timeout))
                        {
                            output = sboutput.ToString();
                            error = sberror.ToString();
                            wynik = processLocal.ExitCode;
                        }
                        else
                        {
                            // Stop Reading
                            processLocal.CancelOutputRead();
                            processLocal.CancelErrorRead();

                            error = $"Przekroczono zadany ({timeout} ms) limit czasu oczekiwania na rezultat aplikacji {Path.GetFileName(exe)}";
                            try
                            {
                                // Kill can throw if the process has already exited; that case is
                                // ignored and the result stays -1.
                                processLocal.Kill();
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        error = "Nie udało się uruchomić procesu " + Path.GetFileName(exe);
                    }
                }
                catch (Exception ex)
                {
                    error = "W czsie uruchamiania procesu wystąpił błąd: \"" + ex.Message + "\"";
                }
            }

            // Returns -1 on every failure path, with the reason in error; otherwise the child's
            // exit code.
            return wynik;
        }
    }
}
