/*
 * Models time-stamp data: BaseInfo carries the Valid flag and Error text, TimeInfo adds the fields
 * shared by requests and tokens (policy, hash algorithm and value, nonce, TSA), TimeRequestInfo
 * adds the certificate-request flag, and TimeStampResponseInfo wraps a status with one token.
 * TimeStampTokenInfo adds the stamp time, signer, serial, accuracy, ordering and raw bytes, can be
 * seeded from a request, and formats a Russian confirmation line.
 */
using System;

namespace BrareRia
{
    public class BaseInfo:IBaseInfo
    {
        public bool Valid {get;set;}
        public string Error { get; set; }
    }

    public class TimeInfo : BaseInfo
    {
        public string Policy = null;
        public string HashAlg = null;
        public byte[] HashValue = null;
        public byte[] Nonce = null;
        public string TSA = null;
    }

    public class TimeRequestInfo : TimeInfo
    {
        public bool CertReq;
    }

    public class TimeStampResponseInfo : BaseInfo
    {
        public int StatusCode;
        public int? StatusSubCode; // optional

        public TimeStampTokenInfo TimeStamp;
    }

    public class TimeStampTokenInfo:TimeInfo
    {
        public DateTime TimeStampDateUTC = DateTime.MinValue;
        public SignInfo signInfo = null;
        public string TimeStampTokenSerial = null;
        public Accuracy accuracy = null;
        public bool Ordering = false;

        public byte[] RawData = null;

        public TimeStampTokenInfo()
        { }

        /// <summary>
        /// Copies policy, hash algorithm, hash value and nonce from the request and stamps the
        /// current UTC time; TSA is not copied, and the arrays are shared by reference.
        /// </summary>
        public TimeStampTokenInfo(TimeRequestInfo tri)
        {
            Policy = tri.Policy;
            HashAlg = tri.HashAlg;
            HashValue = tri.HashValue;
            Nonce = tri.Nonce;
            TimeStampDateUTC = DateTime.UtcNow;
        }

        public override string ToString()
        {
            return ToString("1.2.840.113549.1.9.16.2.14");
        }

        public string ToString(string key)
        {
            string n = "";
            // The key picks the noun: the signature time-stamp OID gives "подписи",
            // 1.2.840.113549.1.9.16.2.20 gives "существования данных", and any other key gives
            // "существования объекта".
            switch (key)
            {
                case "1.2.840.113549.1.9.16.2.14": n = "подписи"; break;
                case "1.2.840.113549.1.9.16.2.20": n = "существования данных"; break;
                default:
                    n = "существования объекта";
                    break;
            }
            if (!this.Valid || signInfo == null)
                return "Дата " + n + " не подтверждена!";
            // A signature that is not valid is still accepted when it is present, has error code 0
            // and no certificate; for example Valid false, Present true, SignErrorCode 0, cert
            // null yields the date with an empty signer part instead of "не подтверждена!".
            var nc = !signInfo.Valid && signInfo.Present //нет в штампе
                && signInfo.SignErrorCode == 0 && signInfo.cert == null;//нет в штампе
            if (!signInfo.Valid && !nc)
                return "Дата " + n + " не подтверждена!";
            string fio = "";
            if (signInfo.cert != null)
            {
                fio = "подтверждена ";
                var cp = new CPCrypto_PInvoke();
                var sub = cp.ParseSubject(signInfo.cert.Subject);
                string f = null, sn = null, name = null, org = null;
                foreach (var a in sub)
                {
                    switch (a.Key)
                    {
                        case "2.5.4.4": sn = a.Value; break;
                        case "2.5.4.3": name = a.Value; break;
                        case "2.5.4.42": f = a.Value; break;
                        case "2.5.4.10": org = a.Value; break;
                    }
                }
                if (!string.IsNullOrEmpty(f) || !string.IsNullOrEmpty(sn))
                    name = (sn + " " + f).Trim();
                fio += name;

                if (name != org && !string.IsNullOrEmpty(org))
                    fio = fio + " (" + org + ")";
            }

            // TimeStampDateUTC is shown in local time, followed by "подтверждена" and the signer
            // only when a certificate was available.
            return string.Format("Дата " + n + " {0:dd.MM.yyyy HH:mm:ss} {1}",
                TimeStampDateUTC.ToLocalTime(), fio);
        }

        public class Accuracy
        {
            public int Seconds;
            public int Milliseconds;
            public int Microseconds;

            public override string ToString()
            {
                // For example Seconds 1, Milliseconds 500, Microseconds 0 gives "1 с, 500 мс, 0
                // мкс".
                return string.Format("{0} с, {1} мс, {2} мкс",
                    Seconds,
                    Milliseconds,
                    Microseconds);
            }
        }
    }
}
