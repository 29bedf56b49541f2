/*
 * Describes one verified signature: the signer certificate and any further certificates, an error
 * code, signed and unsigned attributes and CRLs, with Valid and Error inherited from BaseInfo.
 * Properties compute the signing time, countersignatures and time-stamp tokens by scanning the
 * attribute arrays for their well-known PKCS #9 and CMS OIDs. ToString builds a Russian one-line
 * summary that recurses into countersignatures. A finalizer resets the certificates it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public class SignInfo:BaseInfo
    {
        public string id;

        public bool Present;
        public int SignErrorCode;
        public ISignAttribute[] AAttrs = null;
        public ISignAttribute[] UAttrs = null;
        public X509Certificate2 cert;
        /// <summary>
        /// When true, the finalizer leaves cert untouched; Certs is reset either way.
        /// </summary>
        private readonly bool NoReset;

        public X509Certificate2[] Certs; //certificates
        public ICRLInfo[] CRLs = null;

        public SignInfo(bool NoReset = false)
        {
            this.NoReset = NoReset;
        }

        /// <summary>
        /// Runs on the finalizer thread when this object is collected and calls Reset on the
        /// certificates, so any other code still holding those same X509Certificate2 instances sees
        /// them released afterwards.
        /// </summary>
        ~SignInfo()
        {
            if (cert!=null)
            {
                if (!NoReset)
                    cert.Reset();
            }
            if(Certs!=null)
            {
                foreach(var c in Certs)
                {
                    c.Reset();
                }
            }
        }

        /// <summary>
        /// Scans AAttrs for the signingTime OID and converts the value to UTC; if several match,
        /// the last one wins, and the result is null when AAttrs is null or holds no such date
        /// attribute.
        /// </summary>
        public DateTime? SignDateUTC
        {
            get
            {
                DateTime? retval = null;
                if (AAttrs!=null)
                foreach (var a in AAttrs)//нам нужен SigningTime
                {
                    if (a.Oid.Value == "1.2.840.113549.1.9.5")
                            if (a is ISignDateAttribute) 
                            {
                                retval = ((ISignDateAttribute)a).SignDate.ToUniversalTime();
                            }
                }
                return retval;
            }
        }

        /// <summary>
        /// Collects the signInfo of each unsigned attribute that has the countersignature OID and
        /// implements ISignCountersignAttribute; the result is an empty array, never null, when
        /// none match.
        /// </summary>
        public SignInfo[] Countersigns
        {
            get
            {
                var retval = new List<SignInfo>();
                if(UAttrs!=null)
                foreach(var a in UAttrs)
                {
                    if (a.Oid.Value == "1.2.840.113549.1.9.6")
                    {
                            if (a is ISignCountersignAttribute)
                            {
                                retval.Add(((ISignCountersignAttribute)a).signInfo);
                            }
                    }
                }
                return retval.ToArray();
            }
        }

        /// <summary>
        /// Earliest token by TimeStampDateUTC, valid or not; null when there are none, because
        /// TimeStamps then returns an empty array.
        /// </summary>
        public TimeStampTokenInfo TimeStamp
        {
            get
            {
                if(TimeStamps!=null)
                {
                    return TimeStamps.OrderBy(a=>a.TimeStampDateUTC).FirstOrDefault();
                }
                return null;
            }
        }

        /// <summary>
        /// Rebuilt from UAttrs on every access, keeping only attributes with the time-stamp token
        /// OID that implement ISignTimestampAttribute; never null.
        /// </summary>
        public TimeStampTokenInfo[] TimeStamps
        {

            get {
                var retval = new List<TimeStampTokenInfo>();
                if (UAttrs != null)
                    foreach (var a in UAttrs)
                    {
                        if (a.Oid.Value == "1.2.840.113549.1.9.16.2.14")
                        {
                            if (a is ISignTimestampAttribute)
                            {
                                retval.Add(((ISignTimestampAttribute)a).TimeStamp);
                            }
                        }
                    }
                return retval.ToArray();
            }
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public string ToString(bool IsCounter)
        {
            string s = "";
            // Any nonzero SignErrorCode replaces the whole description with the error code and
            // text; a signature that was not verified is described without "Подпись верна.".
            if(SignErrorCode==0)
            {
                s =IsCounter==false && Valid? "Подпись верна.":"";
                if(cert!=null)
                {
                    var cp = new CPCrypto_PInvoke();
                    var sub = cp.ParseSubject(cert.Subject);
                    string f=null, sn=null, name=null, org=null;
                    foreach(var a in sub)
                    {
                        switch (a.Key)
                        {
                            case "2.5.4.4": sn = a.Value; break;
                            case "2.5.4.3": name = a.Value; break;
                            case "2.5.4.42": f = a.Value; break;
                            case "2.5.4.10": org = a.Value; break;
                        }
                    }
                    // Surname plus given name replaces the common name when either is present;
                    // Trim removes the stray space when one is missing, so a surname "Surname"
                    // alone gives "Surname".
                    if (!string.IsNullOrEmpty(f) || !string.IsNullOrEmpty(sn))
                        name = (sn + " " + f).Trim();
                    s = s + " " + name;
                    // The organization is appended only when it differs from the name, as ", Org"
                    // inside a countersignature and " (Org)" otherwise.
                    if (name!=org && !string.IsNullOrEmpty(org))
                    {
                        if(IsCounter)
                        {
                            s = s + ", " + org;
                        }else
                            s = s + " (" + org + ")";
                    }
                }
                if (!IsCounter)
                {
                    // A valid time stamp takes precedence over the signed signingTime attribute,
                    // and the earliest valid one is shown; SignDateUTC, in local time, is used
                    // only when no valid stamp exists.
                    if (TimeStamps != null && TimeStamps.Any(a => a.Valid))
                    {
                        var ts = TimeStamps.Where(a => a.Valid).OrderBy(a => a.TimeStampDateUTC).First();
                        s = s + (" " + ts.ToString());
                    }
                    else if (SignDateUTC.HasValue)
                        s = s + " " + SignDateUTC.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
                    // Each countersignature appends its own ToString(true) text, which starts with
                    // a space and holds only the signer name and organization, with no validity
                    // text or dates.
                    if (Countersigns.Length > 0)
                    {
                        s += ". Заверено:";
                        foreach (var a in Countersigns)
                        {
                            s = s + a.ToString(true);
                        }
                    }
                }
            }
            else
                s = string.Format("Ошибка 0x{0:X8} {1}", SignErrorCode, Error);
            // In the error branch the code prints as eight hex digits, so 255 gives "Ошибка
            // 0x000000FF" followed by Error, and a negative code shows its 32-bit two's-complement
            // form.
            return s;
        }
    }
}
