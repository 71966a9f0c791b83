using System;

namespace IfcGuid
{
    /// <summary>
    /// The 22-character IFC form of a GUID: its 128 bits in written order, in base 64 with the
    /// alphabet 0-9A-Za-z_$, the first character holding the top two bits.
    /// </summary>
    public static class IfcGuid
    {
        const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static string ToIfcGuid(Guid guid)
        {
            string hex = guid.ToString("N");
            char[] result = new char[22];
            int value = Convert.ToInt32(hex.Substring(0, 2), 16);
            result[0] = Alphabet[value / 64];
            result[1] = Alphabet[value % 64];
            for (int group = 0; group < 5; group++)
            {
                value = Convert.ToInt32(hex.Substring(2 + group * 6, 6), 16);
                for (int i = 3; i >= 0; i--)
                {
                    result[2 + group * 4 + i] = Alphabet[value % 64];
                    value /= 64;
                }
            }
            return new string(result);
        }
    }
}
