using System.Text.RegularExpressions;

namespace Lanralin.Framework
{
    /// <summary>
    /// A regular expression that text is compared with: <c>text == pattern</c> is true when the
    /// text matches the pattern.
    /// </summary>
    public class RegexPattern
    {
        private Regex m_Regex;

        public RegexPattern(string pattern, RegexOptions options)
        {
            m_Regex = new Regex(pattern, options);
        }

        public static explicit operator RegexPattern(string pattern)
        {
            return new RegexPattern(pattern, RegexOptions.None);
        }

        public static bool operator ==(string text, RegexPattern pattern)
        {
            return text != null && pattern.m_Regex.IsMatch(text);
        }

        public static bool operator !=(string text, RegexPattern pattern)
        {
            return !(text == pattern);
        }
    }

    /// <summary>
    /// A pattern that becomes a RegexPattern that ignores case.
    /// </summary>
    public class CaseInsensitivePattern
    {
        private string m_Pattern;

        private CaseInsensitivePattern(string pattern)
        {
            m_Pattern = pattern;
        }

        public static explicit operator CaseInsensitivePattern(string pattern)
        {
            return new CaseInsensitivePattern(pattern);
        }

        public static explicit operator RegexPattern(CaseInsensitivePattern pattern)
        {
            return new RegexPattern(pattern.m_Pattern, RegexOptions.IgnoreCase);
        }
    }
}
