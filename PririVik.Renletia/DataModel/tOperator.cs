/*
 * Models an operator with login data and a Base64 MD5 password hash, whose id comes from a hash of
 * the lower-cased full name. The FullName setter cleans whitespace and falls back to unspecified
 * on empty input. The constructor derives initials from that cleaned name, and GenerateNewSqlId
 * hashes the same cleaned name. As a result, names that differ only in case or spacing map to the
 * same id.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PririVik.Renletia.Exceptions;

namespace PririVik.Renletia.DataModel
{
    [RenletiaClassMapping("tOperator", RenletiaClassMappingAttribute.MappingVersions.v201505)]
    public class tOperator : RenletiaBase
    {
        static readonly byte[] _guidPrefix = { 0xAA, 0xAA, 0xAA, 0xAA, (byte)0x01, (byte)0xBE };
        const string _fullNameOfUnspecifiedOperator = "unspecified";
        const string _unspecifiedOperatorInitials = "?";

        /// <summary>
        /// The 16-byte MD5 of the name is cut to its first 10 bytes and appended to the 6-byte
        /// prefix, giving the 16 bytes Guid requires.
        /// </summary>
        protected override object GenerateNewSqlId()
        {
            var fullNameLower = FullName.ToLower(CultureInfo.InvariantCulture);
            var full = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(fullNameLower));
            var reducedFull = full.Take(10).ToArray();
            var guidBytes = _guidPrefix.Concat(reducedFull).ToArray() as byte[];
            return new Guid(guidBytes);
        }

        public static tOperator UnspecifiedOperator
        {
            get
            {
                return new tOperator(_fullNameOfUnspecifiedOperator, _unspecifiedOperatorInitials );
            }
        }

        private string _fullName = _fullNameOfUnspecifiedOperator;
        private string _initials;
        private string _loginName = String.Empty;
        private string _hashedPassword = String.Empty;

        public tOperator()
        {
        }

        /// <summary>
        /// Without explicit initials, they are the first letters of each word of the cleaned name,
        /// e.g. Ann Lee Smith gives ALS; the setter has already collapsed spaces, so no word is
        /// empty.
        /// </summary>
        public tOperator(string fullName, string initials = null)
        {
            FullName = fullName;
            if (initials != null)
            {
                Initials = (initials).ToUpper();
            }
            else
            {
                // construct initials from fullname
                Initials = new string(FullName.ToUpper().Split(' ').Select(t => t.First()).ToArray());
            }
        }

        /// <summary>
        /// Shares the _fullName field with FullName, so a value set here skips the whitespace
        /// cleanup of the FullName setter.
        /// </summary>
        public override string Caption
        {
            get { return _fullName; }
            set { SetFieldValue(ref _fullName, value); }
        }

        [RenletiaPropertyMapping("FullName", RenletiaDataTypes.Text)]
        public string FullName
        {
            get { return _fullName; }
            private set
            {
                // E.g. "  Ann\t\tLee " becomes "Ann Lee": it is trimmed, tabs and line breaks turn
                // into spaces, then double spaces are collapsed until none remain.
                var sanitizedName = value ?? String.Empty;
                sanitizedName = sanitizedName.Trim();
                sanitizedName = sanitizedName.Replace("\t", " ");
                sanitizedName = sanitizedName.Replace("\n", " ");
                sanitizedName = sanitizedName.Replace("\r", " ");
                string lastName;
                do
                {
                    lastName = sanitizedName;
                    sanitizedName = sanitizedName.Replace("  ", " ");
                }
                while (!lastName.Equals(sanitizedName));

                if (sanitizedName.Length == 0)
                {
                    Helper.Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Error,0,"Attempted to set an empty string as value for the property tOperator.FullName! Using unspecified operator FullName value as a fall-back.");
                    sanitizedName = _fullNameOfUnspecifiedOperator;
                }

                SetFieldValue(ref _fullName, sanitizedName);
            }
        }

        [RenletiaPropertyMapping("Initials", RenletiaDataTypes.Text)]
        public string Initials
        {
            get { return _initials; }
            set { SetFieldValue(ref _initials, value); }
        }

        [RenletiaPropertyMapping("LoginName", RenletiaDataTypes.Text)]
        public string LoginName
        {
            get { return _loginName; }
            set { SetFieldValue(ref _loginName, value); }
        }

        [RenletiaPropertyMapping("HashedPassword", RenletiaDataTypes.Text)]
        public string HashedPassword
        {
            get { return _hashedPassword; }
            set { SetFieldValue(ref _hashedPassword, value); }
        }

        /// <summary>
        /// The UTF-8 bytes are hashed with MD5 and Base64-encoded, giving a 24-character string.
        /// </summary>
        public static string PasswordPlainTextToHash(string plainTextPwd)
        {
            return Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(plainTextPwd)));
        }

        /// <summary>
        /// Hashes the given text the same way and compares it ordinally with the stored
        /// HashedPassword, which starts as an empty string.
        /// </summary>
        public bool PasswordDoesMatch(string password)
        {
            var hashedPassword = PasswordPlainTextToHash(password);
            return HashedPassword.Equals(hashedPassword, StringComparison.Ordinal);
        }
    }
}
