namespace RENVITIX.Common.Utils
{
    using System;
    using System.Text;
    using System.Security.Cryptography;

    public class Serialization
    {
        /// <summary>
        /// The password is the MD5 of the code followed by the 8-digit yyyyMMdd date, as 32
        /// uppercase hex characters. The time of day is ignored.
        /// </summary>
        public string CalculatePassword(int codcli, DateTime date)
        {
            string temp = string.Format(@"{0}{1}",
                                            codcli,
                                            date.ToString("yyyyMMdd"));

            return CreateMD5Hash(temp);
        }

        /// <summary>
        /// The code is trimmed before hashing, and a null code throws.
        /// </summary>
        public string CalculatePassword(string code, DateTime date)
        {
             string temp = string.Format(@"{0}{1}",
                                             code.Trim(),
                                            date.ToString("yyyyMMdd"));

            return CreateMD5Hash(temp);
        }

        public string CalculatePassword(string code)
        {
            // Null or empty gives null. Otherwise today's local date is used, so the result
            // changes at midnight.
            if (!string.IsNullOrEmpty(code))
            {
                return CalculatePassword(code, DateTime.Now.Date);
            }
            return null;
        }

        private string CreateMD5Hash(string input)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = Encoding.ASCII.GetBytes(input);

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data
            // and format each one as a hexadecimal string.
            byte[] array = md5Hasher.ComputeHash(data);
            for (int i = 0; i < array.Length; i++)
            {
                // X2 writes each byte as two uppercase hex digits, so 16 hash bytes give 32
                // characters.
                sBuilder.Append(array[i].ToString("X2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
    }
}
