/*
 * Holds one pipe-delimited request string and exposes its fields by position. GetValue splits the
 * stored string on each call, GetIntValue turns a field into an int, and SetValue rewrites the
 * stored string in place. Subclasses read fields only through these helpers, so the stored string
 * is the only request state and ToString returns it with any edits applied.
 */
namespace SeldaVex {
    using System;
    using System.Collections.Generic;
    using SeldaVex;
    using CalmeTro;

    public abstract class EFTRequest {
        /// <summary>
        /// The Copy of the Request
        /// </summary>
        private string copyData;

        /// <summary>
        /// app Form the local till or the VectorIt Web till
        /// </summary>
        public SaleSource SaleSource { get; set; }

        /// <summary>
        /// The command that's been sent to us
        /// </summary>
        public int Command => GetIntValue(0);

        public EFTRequest(string data, CalmeTro.SaleSource source = CalmeTro.SaleSource.WINDOWS_MESSAGE) {
            copyData = data;
            SaleSource = source;
        }

        internal string GetValue(int nVal) {
            // The string is split again on every call, so reads reflect any earlier SetValue.
            // Example: for "1|250", index 1 gives "250" and index 5 gives "".
            string[] szLine = copyData.Split('|');
            if (nVal < szLine.Length) {
                return szLine[nVal];
            }

            return "";
        }

        internal int GetIntValue(int nVal) {
            string szValue = GetValue(nVal);
            if (string.IsNullOrEmpty(szValue)) {
                return 0;
            }

            int nReturn = 0;
            // A failed parse leaves nReturn at 0, so text like "abc" reads the same as a missing
            // field.
            int.TryParse(szValue, out nReturn);
            return nReturn;
        }

        internal void SetValue(int nIdx, Object obj) {
            List<string> aVals = new List<string>(copyData.Split('|'));
            // Pads with empty fields until the index exists. Example: "1|2" with index 4 becomes
            // "1|2|||x".
            while (aVals.Count <= nIdx) {
                aVals.Add(String.Empty);
            }

            aVals[nIdx] = obj.ToString();
            copyData = string.Join("|", aVals);
        }

        public override string ToString() {
            return copyData;
        }
    }
}
