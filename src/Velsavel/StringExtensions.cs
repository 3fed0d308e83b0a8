/*
 * Provides string helpers for parsing query strings and for pulling single values out of JSON text
 * by scanning for a quoted key. Other helpers measure how similar two strings are and deserialize
 * JSON through ServiceStack. The similarity measures are independent of each other: a positional
 * character-match percentage, a Damerau–Levenshtein edit distance, and a Dice coefficient over
 * padded bigrams produced by ToNGrams.
 */
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.Text;
using ServiceStack;

namespace Velsavel
{
    public static class StringExtensions
    {
        private const string SinglePercent = "%";
        private const string SinglePound = "#";
        private const string DoublePercent = "&&";
        private const string DoublePount = "##";
        /// <summary>
        /// Matches a ?, | or &amp; followed by a key of word characters and dots, an equals sign,
        /// and a value running up to the next ?, |, ^ or &amp;.
        /// </summary>
        private static readonly Regex _regex = new Regex("[?|&]([\\w\\.]+)=([^?|^&]+)");

        /// <summary>
        /// Example: "?a=1&amp;b.c=2" gives { a: 1, b.c: 2 }, while "a=1&amp;b=2" yields only b
        /// because the first pair has no leading separator. A repeated key throws ArgumentException
        /// from Dictionary.Add.
        /// </summary>
        public static IDictionary<string, string> ParseQueryString(this string query)
        {
            var match = _regex.Match(query);
            var paramaters = new Dictionary<string, string>();
            while (match.Success)
            {
                paramaters.Add(match.Groups[1].Value, match.Groups[2].Value);
                match = match.NextMatch();
            }
            return paramaters;
        }

        /// <summary>
        /// Strips the specified value out of a JSON string.
        /// </summary>
        /// <param name="json">A JSON string.</param>
        /// <param name="valueName">The name of the key you want the value from.</param>
        /// <returns>A <see cref="System.String"/> value, or null if the value could not be found.</returns>
        public static string GetJsonValue(this string json, string valueName)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            // The extra three characters are two quotes and the colon. Example: for
            // {"id":42,"x":1} and "id", the key is found at 1, the value starts at 6 and ends
            // before the comma at 8, returning "42". Quoted values come back with their quotes,
            // and only keys found after the first character count.
            int valueNameLen = valueName.Length + 3; // name + quote + colon
            int nameIndex = json?.IndexOf("\"" + valueName + "\":") ?? -1;
            if (nameIndex > 0)
            {
                int valueEnd = json.IndexOfAny(new[] { ',', '{', '}' }, nameIndex + valueNameLen);
                if (valueEnd < 0)
                {
                    valueEnd = json.Length - valueNameLen;
                }
                string valueVal = json.Substring(nameIndex + valueNameLen, valueEnd - (nameIndex + valueNameLen));
                return valueVal;
            }
            return null;
        }


        /// <summary> 
        /// Compares it the second string is similar to the 
        /// predefined input string. 
        /// </summary> 
        /// <param name="a">Input string for comparison.</param> 
        /// <param name="b">String to compare against input string.</param> 
        /// <returns>Percentage of similarity</returns> 
        public static double StringCompare(string a, string b)
        {
            // Counts characters that are equal at the same index and divides by the longer length.
            // Example: "abcd" and "abxd" give 3 / 4 * 100 = 75. Equal strings, including two
            // nulls, give 100, and an empty side gives 0.
            if (a == b) return 100.0;

            if ((a.Length == 0) || (b.Length == 0)) return 0.0;

            double maxLen = a.Length > b.Length ? a.Length : b.Length;

            int minLen = a.Length < b.Length ? a.Length : b.Length;

            int sameCharAtIndex = 0;

            for (int i = 0; i < minLen; i++)
                if (a[i] == b[i]) sameCharAtIndex++;

            return sameCharAtIndex / maxLen * 100;
        }

        public static int DamerauLevenshteinDistanceTo(this string @string, string targetString)
        {
            return DamerauLevenshteinDistance(@string, targetString);
        }

        public static int DamerauLevenshteinDistance(string string1, string string2)
        {
            // An empty or null side makes the distance the other string's length.
            if (String.IsNullOrEmpty(string1))
            {
                return !String.IsNullOrEmpty(string2) ? string2.Length : 0;
            }

            if (String.IsNullOrEmpty(string2))
            {
                return !String.IsNullOrEmpty(string1) ? string1.Length : 0;
            }

            var length1 = string1.Length;
            var length2 = string2.Length;
            // distanceMatrix[i, j] holds the distance between the first i characters of string1
            // and the first j of string2. Row and column zero are the cost of pure deletions or
            // insertions.
            var distanceMatrix = new int[length1 + 1, length2 + 1];

            for (var i = 0; i <= distanceMatrix.GetUpperBound(0); i++)
            {
                distanceMatrix[i, 0] = i;
            }

            for (var j = 0; j <= distanceMatrix.GetUpperBound(1); j++)
            {
                distanceMatrix[0, j] = j;
            }

            for (var i = 1; i <= distanceMatrix.GetUpperBound(0); i++)
            {
                for (var j = 1; j <= distanceMatrix.GetUpperBound(1); j++)
                {
                    int cost;
                    if (string1[i - 1] == string2[j - 1])
                    {
                        cost = 0;
                    }
                    else
                    {
                        cost = 1;
                    }

                    var option1 = distanceMatrix[i - 1, j] + 1;
                    var option2 = distanceMatrix[i, j - 1] + 1;
                    var option3 = distanceMatrix[i - 1, j - 1] + cost;

                    distanceMatrix[i, j] = Math.Min(option1, Math.Min(option2, option3));

                    // Adjacent transposition: when the last two characters are swapped between the
                    // strings, the cell may come from two rows and columns back. Example: "ab" to
                    // "ba" gives 1 here instead of the 2 that substitution alone gives. Each
                    // substring is edited at most once, which is the restricted (optimal string
                    // alignment) form.
                    if (i > 1 && j > 1 && string1[i - 1] == string2[j - 2] && string1[i - 2] == string2[j - 1])
                    {
                        distanceMatrix[i, j] = Math.Min(distanceMatrix[i, j], distanceMatrix[i - 2, j - 2] + cost);
                    }
                }
            }

            return distanceMatrix[distanceMatrix.GetUpperBound(0), distanceMatrix.GetUpperBound(1)];
        }

        public static double DiceCoefficient(this string input, string comparedTo)
        {
            var nGram = ToBiGrams(input);
            var compareToNGram = ToBiGrams(comparedTo);
            return DiceCoefficient(nGram, compareToNGram);
        }

        public static double DiceCoefficient(this string[] nGrams, string[] compareToNGrams) 
        {
            // Each bigram of the first set that appears anywhere in the second counts once per
            // occurrence in the first set, and the result is 2 * matches / total bigrams. Example:
            // "ab" vs "ac" share only %a out of three bigrams each, giving 2 / 6 ≈ 0.33, while
            // identical strings give 1.0.
            var intersection = 0;
            foreach (var nGram in nGrams)
            {
                if (compareToNGrams.Any(x => x == nGram))
                {
                    intersection++;
                }
            }

            if (intersection == 0)
            {
                return 0.0;
            }

            double sum = nGrams.Length + compareToNGrams.Length;
            return (2 * intersection) / sum;
        }


        public static string[] ToBiGrams(this string input)
        {
            // The padding makes the first and last characters form their own bigrams, so "ab"
            // becomes "%ab#" and yields %a, ab and b#. A single character still gives two bigrams.
            input = SinglePercent + input + SinglePound;

            return ToNGrams(input, 2);
        }

        public static string[] ToTriGrams(this string input)
        {
            input = DoublePercent + input + DoublePount;
            return ToNGrams(input, 3);
        }

        static string[] ToNGrams(string input, int nLength)
        {
            // Yields input.Length - nLength + 1 substrings. The padding added by ToBiGrams and
            // ToTriGrams keeps input long enough that this count is never below one.
            var nGramLength = input.Length - nLength + 1;

            var result = new string[nGramLength];
            for (var i = 0; i < nGramLength; i++)
            {
                result[i] = input.Substring(i, nLength);
            }

            return result;
        }

        public static Dictionary<string, object> JsonAsDictionary(this string content)
        {
            var response = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(content);

            return response;
        }

        public static T GetJsonProperty<T>(this string content, string property)
        {
            var key = "\"" + property + "\":";
            var startIndex = content.IndexOf(key);
            if (startIndex >= 0)
            {
                startIndex = startIndex + key.Length;
                var endIndex = startIndex;
                int curlyBrackets = 0;
                int squareBrackets = 0;
                int colons = 0;
                bool inQuotes = false;
                bool isValid = false;

                // Walks forward from the value's first character, tracking bracket depth outside
                // double quotes. It stops at the first comma, } or ] reached while neither depth
                // is positive. Example: in {"a":[1,2],"b":3} the value for "a" ends at the ], and
                // the slice [1,2] goes to FromJson. The stopping character is always part of the
                // slice.
                for (; endIndex < content.Length; endIndex++)
                {
                    char current = content[endIndex];
                    if (current == '"')
                    {
                        inQuotes = !inQuotes;
                    }
                    if (!inQuotes)
                    {
                        if (current == '[')
                        {
                            squareBrackets++;
                        }
                        if (current == ']')
                        {
                            squareBrackets--;
                        }
                        if (current == '{')
                        {
                            curlyBrackets++;
                        }
                        if (current == '}')
                        {
                            curlyBrackets--;
                        }
                        if (current == ':')
                        {
                            colons++;
                        }
                        if (current == ',')
                        {
                            colons--;
                        }
                        if (current == ',' || current == '}' || current == ']')
                        {
                            if (curlyBrackets <= 0 && squareBrackets <= 0)
                            {
                                isValid = true;
                                break;
                            }
                        }
                    }
                }
                if (isValid && endIndex > startIndex)
                {
                    var json = content.Substring(startIndex, endIndex - startIndex + 1);
                    return json.FromJson<T>();
                }
            }

            // A missing key, or a scan that reaches the end without a stop, gives default(T).
            return default(T);
        }
    }
}
