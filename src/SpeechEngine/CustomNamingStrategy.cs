using System.Text;
using Newtonsoft.Json.Serialization;

namespace SpeechEngine
{
    /// <summary>
    /// Maps member names to the lower-case, underscore-separated keys the speech service uses,
    /// for example "IsFinal" to "is_final" and "Transcript" to "transcript".
    /// </summary>
    public class CustomNamingStrategy : NamingStrategy
    {
        protected override string ResolvePropertyName(string name)
        {
            StringBuilder builder = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsUpper(c))
                {
                    // A new word starts at an upper-case letter that follows a lower-case letter or
                    // digit, or that ends an acronym ("HTTPCode" gives "http_code").
                    bool afterLower = i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]));
                    bool endsAcronym = i > 0 && char.IsUpper(name[i - 1]) && i + 1 < name.Length && char.IsLower(name[i + 1]);
                    if (afterLower || endsAcronym)
                    {
                        builder.Append('_');
                    }
                    builder.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
    }
}
