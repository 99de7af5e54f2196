using System;
using System.Collections.Generic;
using System.Text;

namespace CommonBO
{
    /// <summary>
    /// Makes names that are unique among the names this namer gave: the type's name, an
    /// underscore and a random token of the length given to the constructor.
    /// </summary>
    public class UniqueNamer
    {
        private const string TokenCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private static readonly Random m_random = new Random();

        private readonly int m_tokenLength;
        private readonly HashSet<string> m_given = new HashSet<string>();

        public UniqueNamer(int TokenLength)
        {
            m_tokenLength = TokenLength;
        }

        public string GetUniquName(Type type)
        {
            lock (m_given)
            {
                string name;
                do
                {
                    StringBuilder sb = new StringBuilder(type.Name).Append('_');
                    lock (m_random)
                        for (int i = 0; i < m_tokenLength; i++)
                            sb.Append(TokenCharacters[m_random.Next(TokenCharacters.Length)]);
                    name = sb.ToString();
                } while (!m_given.Add(name));
                return name;
            }
        }
    }
}
