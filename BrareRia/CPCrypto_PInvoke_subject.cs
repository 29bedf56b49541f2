/*
 * Splits a distinguished-name string into attribute and value pairs, and compares subjects, EKU
 * lists and byte arrays. The private ParseSubject scanner hands each pair to a callback.
 * ParseSubjectLKVP and ParseSubjectLS then unquote the value and collect either pairs or key=value
 * strings. Keys found in dOIDConvert become OIDs, so a subject written with attribute names and
 * one written with OIDs compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        private void ParseSubject(string Subject, ProcessPart callback)
        {
            if (String.IsNullOrEmpty(Subject))
                return;

            for (int i = 0; i < Subject.Length; i++)
            {
                // The search for '=' starts one past i, so a key has at least one character; with
                // no further '=', the rest of the string is ignored.
                int iEq = Subject.IndexOf('=', i + 1);
                if (iEq == -1)
                    break;
                string key = Subject.Substring(i, iEq - i).Trim();
                int iLev = 0;
                // The value runs to the first comma outside quotes. Each quote flips iLev between
                // 0 and 1, so a doubled quote flips it twice and leaves it unchanged: in CN="A,
                // B", O=X the first value is "A, B" with its quotes.
                for (i = iEq + 1; i < Subject.Length; i++)
                {
                    char ch = Subject[i];
                    if (ch == '"')
                    {
                        if (iLev == 0)
                            iLev++;
                        else
                            iLev--;
                    }
                    else if (ch == ',' && iLev == 0)
                    {
                        break;
                    }

                }
                // i now sits on the comma or at the end; the outer loop's i++ steps past the
                // comma, and Trim removes the next key's leading space.
                string val = Subject.Substring(iEq + 1, i - (iEq+1)).Trim();

                // A known attribute name becomes its OID; otherwise an OID. prefix is dropped, so
                // OID.1.2.3 and 1.2.3 give the same key.
                if (dOIDConvert.ContainsKey(key))
                {
                    key = dOIDConvert[key];
                }
                else if (key.StartsWith("OID."))
                {
                    key = key.Substring(4);
                }
                callback(key, val);
            }
        }

        public bool CompareSubjects(string Subject1, string Subject2, bool IgnoreDNOrder = true, bool IgnoreCase = false)
        {
            List<string> l1 = ParseSubjectLS(Subject1);
            List<string> l2 = ParseSubjectLS(Subject2);

            if (l1.Count != l2.Count)
                return false;

            // Lowercasing covers keys as well as values.
            if (IgnoreCase)
            {
                List<string> l = new List<string>();
                foreach (string s in l1)
                    l.Add(s.ToLower());
                l1 = l;

                l = new List<string>();
                foreach (string s in l2)
                    l.Add(s.ToLower());
                l2 = l;

            }
            if (IgnoreDNOrder)
            {
                // Matching entries are removed from both lists as a multiset, and i-- rechecks the
                // same index after the shift. A duplicate must be matched by its own copy, so
                // CN=a, CN=a against CN=a, O=b gives false.
                for (int i = 0; i < l1.Count; i++)
                {
                    string s = l1[i];

                    if (l2.Contains(s))
                    {
                        l1.Remove(s);
                        l2.Remove(s);
                        i--;
                    }
                }
                return l1.Count == 0 && l2.Count == 0;
            }
            else
            {
                // The counts are already equal here, so an element-wise check is enough.
                for (int i = 0; i < l1.Count; i++)
                {
                    if (l1[i] != l2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool CompareEKUs(string EKU1, string EKU2)
        {
            // A null list is read as empty, and splitting an empty string gives one empty item, so
            // null and an empty string compare equal.
            string[] ss1 = (EKU1 ?? "").Split(',', ';');
            for (int i = 0; i < ss1.Length; i++)
                ss1[i] = ss1[i].Trim();
            string[] ss2 = (EKU2 ?? "").Split(',', ';');
            for (int i = 0; i < ss2.Length; i++)
                ss2[i] = ss2[i].Trim();

            List<string> l1 = new List<string>(ss1);
            List<string> l2 = new List<string>(ss2);

            // Same multiset removal as in CompareSubjects, so a;b and b, a match.
            for (int i = 0; i < l1.Count; i++)
            {
                string s = l1[i];

                if (l2.Contains(s))
                {
                    l1.Remove(s);
                    l2.Remove(s);
                    i--;
                }
            }
            return l1.Count == 0 && l2.Count == 0;
        }

        public List<KeyValuePair<string, string>> ParseSubject(string Subject)
        {
            return ParseSubjectLKVP(Subject);
        }

        public bool CompareArrays(byte[] a1, byte[] a2)
        {
            // A null array never matches, not even another null.
            if (a1 == null || a2 == null)
                return false;
            if (a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                    return false;
            }
            return true;
        }

        private List<KeyValuePair<string, string>> ParseSubjectLKVP(string Subject)
        {
            List<KeyValuePair<string, string>> lRes = new List<KeyValuePair<string, string>>();
            ParseSubject(Subject, (k, v) =>
            {
                // Length > 1 keeps a lone quote from being turned into a negative-length
                // Substring. Doubled quotes are then collapsed, so "x ""y""" becomes x "y".
                if (v.StartsWith("\"") && v.EndsWith("\"") && v.Length > 1)
                    v = v.Substring(1, v.Length - 2);
                v = v.Replace("\"\"", "\"");
                lRes.Add(new KeyValuePair<string, string>(k, v));
            });
            return lRes;
        }

        private List<string> ParseSubjectLS(string Subject)
        {
            List<string> lRes = new List<string>();
            ParseSubject(Subject, (k, v) =>
            {
                // Same unquoting as ParseSubjectLKVP, but each pair becomes one key=value string,
                // the form CompareSubjects compares.
                if (v.StartsWith("\"") && v.EndsWith("\"") && v.Length > 1)
                    v = v.Substring(1, v.Length - 2);
                v = v.Replace("\"\"", "\"");
                lRes.Add(k + "=" + v);
            });
            return lRes;
        }
    }
}
