using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace BrareRia
{
    using System.Security;
    using System.Runtime.ConstrainedExecution;

    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        #region Data members
        /// <summary>
        /// Version text for this instance. It is kept per instance, not shared through the static
        /// provider cache below.
        /// </summary>
        string _Version;
        string _SoftwareID;
        /// <summary>
        /// 1 MiB (1024 * 1024 = 1048576 bytes). A payload of 3,000,000 bytes takes three chunks of
        /// this size: two full ones and one of 951424 bytes.
        /// </summary>
        private const int BufferSize = 1024 * 1024;
        #endregion Data members

        #region Constants
        /// <summary>
        /// Fixed marker value for GOST 28147 key blobs. Keep it bit for bit as it is, because the
        /// provider compares it as an exact number.
        /// </summary>
        const uint G28147_MAGIC = 0x374A51FD;
        /// <summary>
        /// Length in bytes of the GOST 28147 synchro vector: 8 bytes, one 64-bit cipher block.
        /// </summary>
        const uint SEANCE_VECTOR_LEN = 8;
        /// <summary>
        /// GOST 28147 key length in bytes: 32 bytes, or 256 bits.
        /// </summary>
        const uint G28147_KEYLEN = 32;
        /// <summary>
        /// Size in bytes of the imitation insert that goes with an exported key: 4 bytes.
        /// </summary>
        const uint EXPORT_IMIT_SIZE = 4;

        /// <summary>
        /// SID values repeat across this block (30, 31, 33, 34 and so on). That is allowed because
        /// an ALG_ID is class | type | SID, so a SID only has to be unique within its own class and
        /// type. Never compare a bare SID on its own; compare the composed CALG_ value.
        /// </summary>
        const uint ALG_SID_DH_EX_SF = 30;
        const uint ALG_SID_DH_EX_EPHEM = 31;
        const uint ALG_SID_PRO_AGREEDKEY_DH = 33;
        const uint ALG_SID_PRO_SIMMETRYKEY = 34;
        const uint ALG_SID_GR3410 = 30;
        const uint ALG_SID_GR3410EL = 35;
        const uint ALG_SID_DH_EL_SF = 36;
        const uint ALG_SID_DH_EL_EPHEM = 37;
        const uint ALG_SID_GR3410_94_ESDH = 39;     // экспериментальный 
        const uint ALG_SID_GR3410_01_ESDH = 40;     // экспериментальный

        /// <summary>
        /// Only SID 33 and 34 here. They become unique hash identifiers once ALG_CLASS_HASH is ORed
        /// in below.
        /// </summary>
        const uint ALG_SID_GR3411_2012_256 = 33;
        const uint ALG_SID_GR3411_2012_512 = 34;

        const uint ALG_SID_PRO_EXP = 31;            // экспериментальный
        const uint ALG_SID_SIMPLE_EXP = 32;         // экспериментальный
        const uint ALG_SID_PRO12_EXP = 33;          // экспериментальный
        const uint ALG_SID_GR3411 = 30;

        const uint ALG_SID_GR3411_HASH = 39;        // экспериментальный
        const uint ALG_SID_GR3411_HASH34 = 40;      // экспериментальный

        /// <summary>
        /// Shares SID 30 with the hash and signature SIDs. The class and type bits in CALG_G28147
        /// keep them apart.
        /// </summary>
        const uint ALG_SID_G28147 = 30;         // экспериментальный
        /// <summary>
        /// The two GOST R 34.10-2012 SIDs are not consecutive: 73 is for 256-bit keys and 61 is for
        /// 512-bit keys. Do not assume an ordering between them.
        /// </summary>
        const uint ALG_SID_GR3410_12_256 = 73;
        const uint ALG_SID_GR3410_12_512 = 61;

        /// <summary>
        /// Algorithm type 7 &lt;&lt; 9 = 3584 (0x0E00). The generic ALG_TYPE_ values listed further
        /// down only run from 0 to 6 &lt;&lt; 9, so this value cannot collide with them.
        /// </summary>
        const uint ALG_TYPE_GR3410 = (7 << 9);

        /// <summary>
        /// (5 &lt;&lt; 13) | (5 &lt;&lt; 9) | 37 = 40960 + 2560 + 37 = 43557 (0xAA25).
        /// </summary>
        const uint CALG_DH_EL_EPHEM = (ALG_CLASS_KEY_EXCHANGE | ALG_TYPE_DH | ALG_SID_DH_EL_EPHEM);
        /// <summary>
        /// (3 &lt;&lt; 13) | (3 &lt;&lt; 9) | 31 = 24576 + 1536 + 31 = 26143 (0x661F).
        /// </summary>
        const uint CALG_PRO_EXPORT = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_PRO_EXP);
        /// <summary>
        /// 24576 + 1536 + 33 = 26145 (0x6621). This is the 2012 counterpart of CALG_PRO_EXPORT; it
        /// differs from it only in the SID.
        /// </summary>
        const uint CALG_PRO12_EXPORT = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_PRO12_EXP);
        /// <summary>
        /// 24576 + 1536 + 30 = 26142 (0x661E).
        /// </summary>
        const uint CALG_G28147 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_G28147);
        /// <summary>
        /// (4 &lt;&lt; 13) | 0 | 30 = 32768 + 30 = 32798 (0x801E).
        /// </summary>
        const uint CALG_GR3411 = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_GR3411);
        /// <summary>
        /// 32768 + 33 = 32801 (0x8021).
        /// </summary>
        const uint CALG_GR3411_2012_256 = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_GR3411_2012_256);
        /// <summary>
        /// 32768 + 34 = 32802 (0x8022).
        /// </summary>
        const uint CALG_GR3411_2012_512 = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_GR3411_2012_512);
        /// <summary>
        /// (1 &lt;&lt; 13) | (7 &lt;&lt; 9) | 35 = 8192 + 3584 + 35 = 11811 (0x2E23).
        /// </summary>
        const uint CALG_GR3410EL = (ALG_CLASS_SIGNATURE | ALG_TYPE_GR3410 | ALG_SID_GR3410EL);
        /// <summary>
        /// 8192 + 3584 + 73 = 11849 (0x2E49).
        /// </summary>
        const uint CALG_GR3410_12_256 = (ALG_CLASS_SIGNATURE | ALG_TYPE_GR3410 | ALG_SID_GR3410_12_256);
        /// <summary>
        /// 8192 + 3584 + 61 = 11837 (0x2E3D). It is numerically lower than the 256-bit identifier
        /// because the SIDs are not in order.
        /// </summary>
        const uint CALG_GR3410_12_512 = (ALG_CLASS_SIGNATURE | ALG_TYPE_GR3410 | ALG_SID_GR3410_12_512);

        /// <summary>
        /// Has the same number as KP_IV further down (1). Which meaning applies depends only on the
        /// provider the key belongs to.
        /// </summary>
        const uint KP_SV = 1;                 // only getting
        const uint KP_MIXMODE = 101;                // setting and getting, DWORD parameter
        /// <summary>
        /// Has the high bit set, so it is kept out of the range of the standard KP_ parameter
        /// numbers.
        /// </summary>
        const uint KP_MIXSTART = 0x800000E0;
        const uint KP_OID = 102;                    // setting and getting, parameter - string with OID
        const uint KP_HASHOID = 103;                    // setting and getting, parameter - string with OID		
        const uint KP_CIPHEROID = 104;                  // setting and getting, parameter - string with OID		
        const uint KP_SIGNATUREOID = 105;                   // setting and getting, parameter - string with OID		
        const uint KP_DHOID = 106;                      // setting and getting, parameter - string with OID		
        const uint KP_NOTAFTER = 109;                   // setting and getting, parameter - date		
        const uint KP_KC1EXPORT = 0x800000F0;              // only setting, emulate pre 3.0, DWORD parameter		

        /// <summary>
        /// Message type numbers as returned for CMSG_TYPE_PARAM. These are values, not bit flags,
        /// so never OR them together.
        /// </summary>
        const uint CMSG_DATA = 1;
        const uint CMSG_SIGNED = 2;
        const uint CMSG_ENVELOPED = 3;
        const uint CMSG_SIGNED_AND_ENVELOPED = 4;
        const uint CMSG_HASHED = 5;
        const uint CMSG_ENCRYPTED = 6;

        /// <summary>
        /// Bit flags, so these may be combined. For example, CMSG_DETACHED_FLAG |
        /// CMSG_AUTHENTICATED_ATTRIBUTES_FLAG = 0x0C.
        /// </summary>
        const uint CMSG_BARE_CONTENT_FLAG = 0x00000001;
        const uint CMSG_LENGTH_ONLY_FLAG = 0x00000002;
        const uint CMSG_DETACHED_FLAG = 0x00000004;
        const uint CMSG_AUTHENTICATED_ATTRIBUTES_FLAG = 0x00000008;
        const uint CMSG_CONTENTS_OCTETS_FLAG = 0x00000010;
        const uint CMSG_MAX_LENGTH_FLAG = 0x00000020;
        const uint CMSG_CMS_ENCAPSULATED_CONTENT_FLAG = 0x00000040;

        /// <summary>
        /// The certificate encoding sits in the low word and the message encoding in the high word.
        /// Calls that handle both expect them ORed: X509_ASN_ENCODING | PKCS_7_ASN_ENCODING =
        /// 0x00010001.
        /// </summary>
        const uint CRYPT_ASN_ENCODING = 0x00000001;
        const uint CRYPT_NDR_ENCODING = 0x00000002;
        const uint X509_ASN_ENCODING = 0x00000001;
        const uint X509_NDR_ENCODING = 0x00000002;
        const uint PKCS_7_ASN_ENCODING = 0x00010000;
        const uint PKCS_7_NDR_ENCODING = 0x00020000;

        /// <summary>
        /// Key specs that select which key pair in a container is meant. They are passed by value,
        /// so use either 1 or 2, not a combination.
        /// </summary>
        const uint AT_KEYEXCHANGE = 1;
        const uint AT_SIGNATURE = 2;
        /// <summary>
        /// Blob type codes for key export and import. They are single values, not flags.
        /// </summary>
        const uint SIMPLEBLOB = 0x1;
        const uint PUBLICKEYBLOB = 0x6;
        const uint PRIVATEKEYBLOB = 0x7;
        const uint PLAINTEXTKEYBLOB = 0x8;
        const uint OPAQUEKEYBLOB = 0x9;
        const uint PUBLICKEYBLOBEX = 0xA;
        const uint SYMMETRICWRAPKEYBLOB = 0xB;
        const uint KEYSTATEBLOB = 0xC;

        /// <summary>
        /// Flags for acquiring a certificate's private key. The low ones select caching and
        /// behaviour; the 0x00070000 mask covers the three mutually exclusive NCRYPT choices below.
        /// </summary>
        const uint CRYPT_ACQUIRE_CACHE_FLAG = 0x00000001;
        const uint CRYPT_ACQUIRE_USE_PROV_INFO_FLAG = 0x00000002;
        const uint CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 0x00000004;
        const uint CRYPT_ACQUIRE_NO_HEALING = 0x00000008;
        const uint CRYPT_ACQUIRE_SILENT_FLAG = 0x00000040;

        const uint CRYPT_ACQUIRE_NCRYPT_KEY_FLAGS_MASK = 0x00070000;
        const uint CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG = 0x00010000;
        const uint CRYPT_ACQUIRE_PREFER_NCRYPT_KEY_FLAG = 0x00020000;
        const uint CRYPT_ACQUIRE_ONLY_NCRYPT_KEY_FLAG = 0x00040000;

        /// <summary>
        /// PKCS #7 content type OIDs under 1.2.840.113549.1.7.
        /// </summary>
        const string szOID_RSA_data = "1.2.840.113549.1.7.1";
        const string szOID_RSA_signedData = "1.2.840.113549.1.7.2";
        const string szOID_RSA_envelopedData = "1.2.840.113549.1.7.3";
        const string szOID_RSA_signEnvData = "1.2.840.113549.1.7.4";
        /// <summary>
        /// Has the same value as szOID_RSA_hashedData. Comparing against either name matches the
        /// same OID.
        /// </summary>
        const string szOID_RSA_digestedData = "1.2.840.113549.1.7.5"; // PKCS#7 'data' digest
        const string szOID_RSA_hashedData = "1.2.840.113549.1.7.5";
        const string szOID_RSA_encryptedData = "1.2.840.113549.1.7.6";

        const string szOID_RSA_emailAddr = "1.2.840.113549.1.9.1";
        const string szOID_RSA_unstructName = "1.2.840.113549.1.9.2";
        const string szOID_RSA_contentType = "1.2.840.113549.1.9.3";
        const string szOID_RSA_messageDigest = "1.2.840.113549.1.9.4";
        const string szOID_RSA_signingTime = "1.2.840.113549.1.9.5";
        const string szOID_RSA_counterSign = "1.2.840.113549.1.9.6";
        const string szOID_RSA_challengePwd = "1.2.840.113549.1.9.7";
        const string szOID_RSA_unstructAddr = "1.2.840.113549.1.9.8";
        const string szOID_RSA_extCertAttrs = "1.2.840.113549.1.9.9";
        const string szOID_RSA_SMIMECapabilities = "1.2.840.113549.1.9.15";

        const string szOID_CRL_NUMBER = "2.5.29.20";

        /// <summary>
        /// GOST R 34.11-94 digest OID. The 2012 digests below are in the separate 1.2.643.7.1 arc.
        /// </summary>
        const string szOID_CP_GOST_R3411 = "1.2.643.2.2.9";     // by CryptoPro, X509.th ASN.1 GOSTR3411: DigestAlgorithms
        const string szOID_CP_GOST_R3411_12_256 = "1.2.643.7.1.1.2.2";// by CryptoPro, X509.th ASN.1 GOSTR3411: DigestAlgorithms
        const string szOID_CP_GOST_R3411_12_512 = "1.2.643.7.1.1.2.3";// by CryptoPro, X509.th ASN.1 GOSTR3411: DigestAlgorithms

        /// <summary>
        /// GOST 28147-89 cipher OID. It names the algorithm; the S-box parameter set comes from the
        /// 1.2.643.2.2.31.x OIDs below.
        /// </summary>
        const string szOID_CP_GOST_28147 = "1.2.643.2.2.21";

        const string szOID_CP_GOST_R3410 = "1.2.643.2.2.20";    // by CryptoPro, Gost_R3410_Objects.th ASN.1 GOSTR3410: SignAlgorithms
        const string szOID_CP_GOST_R3410EL = "1.2.643.2.2.19";  // by CryptoPro, Gost_R3410_Objects.th ASN.1 GOSTR3410: SignAlgorithms
        const string szOID_CP_GOST_R3410_12_256 = "1.2.643.7.1.1.1.1";  // by CryptoPro, Gost_R3410_Objects.th ASN.1 GOSTR3410: SignAlgorithms
        const string szOID_CP_GOST_R3410_12_512 = "1.2.643.7.1.1.1.2";  // by CryptoPro, Gost_R3410_Objects.th ASN.1 GOSTR3410: SignAlgorithms

        /// <summary>
        /// Key agreement OIDs. The 94 and 2001 variants are under 1.2.643.2.2, the 2012 variants
        /// under 1.2.643.7.1.1.6.
        /// </summary>
        const string szOID_CP_DH_EX = "1.2.643.2.2.99"; // by CryptoPro, GostR3410_Encrypt_Key Encrypt_Key_EX(az_),3DES_multi(az_)
        const string szOID_CP_DH_EL = "1.2.643.2.2.98"; // by CryptoPro,Elgamal_common Encrypt_Key_EL(az_),Gost_Multi(az_)
        const string szOID_CP_DH_12_256 = "1.2.643.7.1.1.6.1";  
        const string szOID_CP_DH_12_512 = "1.2.643.7.1.1.6.2";
        const string szOID_CP_GOST_R3410_94_ESDH = "1.2.643.2.2.97"; // ESDH_Transport Config
        const string szOID_CP_GOST_R3410_01_ESDH ="1.2.643.2.2.96";// ESDH_Transport Config
        /// <summary>
        /// Combined hash-with-signature OIDs. Each one fixes both the digest and the signature
        /// algorithm, so it must match the key type of the signing certificate.
        /// </summary>
        const string szOID_CP_GOST_R3411_R3410 = "1.2.643.2.2.4";// w_after GostR3411_Sign_Config only for GostR3410_1994(az_)
        const string szOID_CP_GOST_R3411_R3410EL = "1.2.643.2.2.3";// w_after ElGamal_common only for ElGamal(az_)
        const string szOID_CP_GOST_R3411_12_256_R3410 = "1.2.643.7.1.1.3.2";// w_after GostR3411_2012 GostR3410_2012_256(az_)
        const string szOID_CP_GOST_R3411_12_512_R3410 = "1.2.643.7.1.1.3.3";// w_after GostR3411_2012 GostR3410_2012_512(az_)
        /// <summary>
        /// Parameter set OIDs. The last arc selects the set, and 0 is always the test set in the
        /// 1.2.643.2.2.x families.
        /// </summary>
        const string szOID_GostR3411_94_TestParamSet = "1.2.643.2.2.30.0";
        const string szOID_GostR3411_94_CryptoProParamSet = "1.2.643.2.2.30.1";
        const string szOID_GostR3411_94_CryptoPro_B_ParamSet = "1.2.643.2.2.30.2";
        const string szOID_GostR3411_94_CryptoPro_C_ParamSet = "1.2.643.2.2.30.3";
        const string szOID_GostR3411_94_CryptoPro_D_ParamSet = "1.2.643.2.2.30.4";

        const string szOID_Gost28147_89_TestParamSet = "1.2.643.2.2.31.0";
        const string szOID_Gost28147_89_CryptoPro_A_ParamSet = "1.2.643.2.2.31.1";
        const string szOID_Gost28147_89_CryptoPro_B_ParamSet = "1.2.643.2.2.31.2";
        const string szOID_Gost28147_89_CryptoPro_C_ParamSet = "1.2.643.2.2.31.3";
        const string szOID_Gost28147_89_CryptoPro_D_ParamSet = "1.2.643.2.2.31.4";
        const string szOID_Gost28147_89_CryptoPro_Oscar_1_1_ParamSet = "1.2.643.2.2.31.5";
        const string szOID_Gost28147_89_CryptoPro_Oscar_1_0_ParamSet = "1.2.643.2.2.31.6";
        const string szOID_Gost28147_89_CryptoPro_RIC_1_ParamSet = "1.2.643.2.2.31.7";
        /// <summary>
        /// The TC26 entries jump from .7 to .12, and TC26_Z sits in a different arc altogether. Do
        /// not derive these OIDs by incrementing.
        /// </summary>
        const string szOID_Gost28147_89_TC26_A_ParamSet = "1.2.643.2.2.31.12";
        const string szOID_Gost28147_89_TC26_B_ParamSet = "1.2.643.2.2.31.13";
        const string szOID_Gost28147_89_TC26_C_ParamSet = "1.2.643.2.2.31.14";
        const string szOID_Gost28147_89_TC26_D_ParamSet = "1.2.643.2.2.31.15";
        const string szOID_Gost28147_89_TC26_E_ParamSet = "1.2.643.2.2.31.16";
        const string szOID_Gost28147_89_TC26_F_ParamSet = "1.2.643.2.2.31.17";
        const string szOID_Gost28147_89_TC26_Z_ParamSet = "1.2.643.7.1.2.5.1.1";

        /// <summary>
        /// The 94 signature sets start at .2 for A, and the exchange sets are in arc .33, not .32.
        /// </summary>
        const string szOID_GostR3410_94_CryptoPro_A_ParamSet = "1.2.643.2.2.32.2";
        const string szOID_GostR3410_94_CryptoPro_B_ParamSet = "1.2.643.2.2.32.3";
        const string szOID_GostR3410_94_CryptoPro_C_ParamSet = "1.2.643.2.2.32.4";
        const string szOID_GostR3410_94_CryptoPro_D_ParamSet = "1.2.643.2.2.32.5";
        const string szOID_GostR3410_94_TestParamSet = "1.2.643.2.2.32.0";
        const string szOID_GostR3410_94_CryptoPro_XchA_ParamSet = "1.2.643.2.2.33.1";
        const string szOID_GostR3410_94_CryptoPro_XchB_ParamSet = "1.2.643.2.2.33.2";
        const string szOID_GostR3410_94_CryptoPro_XchC_ParamSet = "1.2.643.2.2.33.3";

        const string szOID_GostR3410_2001_TestParamSet = "1.2.643.2.2.35.0";
        const string szOID_GostR3410_2001_CryptoPro_A_ParamSet = "1.2.643.2.2.35.1";
        const string szOID_GostR3410_2001_CryptoPro_B_ParamSet = "1.2.643.2.2.35.2";
        const string szOID_GostR3410_2001_CryptoPro_C_ParamSet = "1.2.643.2.2.35.3";

        const string szOID_tc26_gost_3410_12_256_ParamSetA = "1.2.643.7.1.2.1.1.1";
        const string szOID_tc26_gost_3410_12_256_ParamSetB = "1.2.643.7.1.2.1.1.2";
        const string szOID_tc26_gost_3410_12_256_ParamSetC = "1.2.643.7.1.2.1.1.3";
        const string szOID_tc26_gost_3410_12_256_ParamSetD = "1.2.643.7.1.2.1.1.4";

        const string szOID_tc26_gost_3410_12_512_ParamSetA = "1.2.643.7.1.2.1.2.1";
        const string szOID_tc26_gost_3410_12_512_ParamSetB = "1.2.643.7.1.2.1.2.2";
        const string szOID_tc26_gost_3410_12_512_ParamSetC = "1.2.643.7.1.2.1.2.3";

        /// <summary>
        /// The 2001 exchange sets start at .0 for XchA, unlike the 94 exchange sets, which start at
        /// .1.
        /// </summary>
        const string szOID_GostR3410_2001_CryptoPro_XchA_ParamSet = "1.2.643.2.2.36.0";
        const string szOID_GostR3410_2001_CryptoPro_XchB_ParamSet = "1.2.643.2.2.36.1";

        /// <summary>
        /// Parameter selectors for reading a message. The signer and recipient ones also take an
        /// index argument.
        /// </summary>
        const uint CMSG_TYPE_PARAM = 1;
        const uint CMSG_CONTENT_PARAM = 2;
        const uint CMSG_BARE_CONTENT_PARAM = 3;
        const uint CMSG_INNER_CONTENT_TYPE_PARAM = 4;
        const uint CMSG_SIGNER_COUNT_PARAM = 5;
        const uint CMSG_SIGNER_INFO_PARAM = 6;
        const uint CMSG_SIGNER_CERT_INFO_PARAM = 7;
        const uint CMSG_SIGNER_HASH_ALGORITHM_PARAM = 8;
        const uint CMSG_SIGNER_AUTH_ATTR_PARAM = 9;
        const uint CMSG_SIGNER_UNAUTH_ATTR_PARAM = 10;
        const uint CMSG_CERT_COUNT_PARAM = 11;
        const uint CMSG_CERT_PARAM = 12;
        const uint CMSG_CRL_COUNT_PARAM = 13;
        const uint CMSG_CRL_PARAM = 14;
        const uint CMSG_ENVELOPE_ALGORITHM_PARAM = 15;
        const uint CMSG_RECIPIENT_COUNT_PARAM = 17;
        const uint CMSG_RECIPIENT_INDEX_PARAM = 18;
        const uint CMSG_RECIPIENT_INFO_PARAM = 19;
        const uint CMSG_HASH_ALGORITHM_PARAM = 20;
        const uint CMSG_HASH_DATA_PARAM = 21;
        const uint CMSG_COMPUTED_HASH_PARAM = 22;
        const uint CMSG_ENCRYPT_PARAM = 26;
        const uint CMSG_ENCRYPTED_DIGEST = 27;
        const uint CMSG_ENCODED_SIGNER = 28;
        const uint CMSG_ENCODED_MESSAGE = 29;
        const uint CMSG_VERSION_PARAM = 30;
        const uint CMSG_ATTR_CERT_COUNT_PARAM = 31;
        const uint CMSG_ATTR_CERT_PARAM = 32;
        const uint CMSG_CMS_RECIPIENT_COUNT_PARAM = 33;
        const uint CMSG_CMS_RECIPIENT_INDEX_PARAM = 34;
        const uint CMSG_CMS_RECIPIENT_ENCRYPTED_KEY_INDEX_PARAM = 35;
        const uint CMSG_CMS_RECIPIENT_INFO_PARAM = 36;
        const uint CMSG_UNPROTECTED_ATTR_PARAM = 37;
        const uint CMSG_SIGNER_CERT_ID_PARAM = 38;
        const uint CMSG_CMS_SIGNER_INFO_PARAM = 39;

        /// <summary>
        /// Control codes for message operations. They are single values, not flags.
        /// </summary>
        const uint CMSG_CTRL_VERIFY_SIGNATURE = 1;
        const uint CMSG_CTRL_DECRYPT = 2;
        const uint CMSG_CTRL_VERIFY_HASH = 5;
        const uint CMSG_CTRL_ADD_SIGNER = 6;
        const uint CMSG_CTRL_DEL_SIGNER = 7;
        const uint CMSG_CTRL_ADD_SIGNER_UNAUTH_ATTR = 8;
        const uint CMSG_CTRL_DEL_SIGNER_UNAUTH_ATTR = 9;
        const uint CMSG_CTRL_ADD_CERT = 10;
        const uint CMSG_CTRL_DEL_CERT = 11;
        const uint CMSG_CTRL_ADD_CRL = 12;
        const uint CMSG_CTRL_DEL_CRL = 13;
        const uint CMSG_CTRL_ADD_ATTR_CERT = 14;
        const uint CMSG_CTRL_DEL_ATTR_CERT = 15;
        const uint CMSG_CTRL_KEY_TRANS_DECRYPT = 16;
        const uint CMSG_CTRL_KEY_AGREE_DECRYPT = 17;
        const uint CMSG_CTRL_MAIL_LIST_DECRYPT = 18;
        const uint CMSG_CTRL_VERIFY_SIGNATURE_EX = 19;
        const uint CMSG_CTRL_ADD_CMS_SIGNER_INFO = 20;

        /// <summary>
        /// System store location values. They occupy the high word of the store-open flags and are
        /// ORed with the low-word CERT_STORE_ flags below.
        /// </summary>
        const uint CERT_SYSTEM_STORE_CURRENT_USER = 0x00010000;
        const uint CERT_SYSTEM_STORE_LOCAL_MACHINE = 0x00020000;

        /// <summary>
        /// Low-word CERT_STORE_ flags for opening a store. They can be combined with one location
        /// value from above.
        /// </summary>
        const uint CERT_STORE_NO_CRYPT_RELEASE_FLAG = 0x00000001;
        const uint CERT_STORE_SET_LOCALIZED_NAME_FLAG = 0x00000002;
        const uint CERT_STORE_DEFER_CLOSE_UNTIL_LAST_FREE_FLAG = 0x00000004;
        const uint CERT_STORE_DELETE_FLAG = 0x00000010;
        const uint CERT_STORE_UNSAFE_PHYSICAL_FLAG = 0x00000020;
        const uint CERT_STORE_SHARE_STORE_FLAG = 0x00000040;
        const uint CERT_STORE_SHARE_CONTEXT_FLAG = 0x00000080;
        const uint CERT_STORE_MANIFOLD_FLAG = 0x00000100;
        const uint CERT_STORE_ENUM_ARCHIVED_FLAG = 0x00000200;
        const uint CERT_STORE_UPDATE_KEYID_FLAG = 0x00000400;
        const uint CERT_STORE_BACKUP_RESTORE_FLAG = 0x00000800;
        const uint CERT_STORE_READONLY_FLAG = 0x00008000;
        const uint CERT_STORE_OPEN_EXISTING_FLAG = 0x00004000;
        const uint CERT_STORE_CREATE_NEW_FLAG = 0x00002000;
        const uint CERT_STORE_MAXIMUM_ALLOWED_FLAG = 0x00001000;

        /// <summary>
        /// Signer kind selectors for extended signature verification. They are single values.
        /// </summary>
        const uint CMSG_VERIFY_SIGNER_PUBKEY = 1;
        const uint CMSG_VERIFY_SIGNER_CERT = 2;
        const uint CMSG_VERIFY_SIGNER_CHAIN = 3;
        const uint CMSG_VERIFY_SIGNER_NULL = 4;

        /// <summary>
        /// Disposition used when adding to a store. Exactly one value is passed, and it decides
        /// what happens when a duplicate is already present.
        /// </summary>
        const uint CERT_STORE_ADD_NEW = 1;
        const uint CERT_STORE_ADD_USE_EXISTING = 2;
        const uint CERT_STORE_ADD_REPLACE_EXISTING = 3;
        const uint CERT_STORE_ADD_ALWAYS = 4;
        const uint CERT_STORE_ADD_REPLACE_EXISTING_INHERIT_PROPERTIES = 5;
        const uint CERT_STORE_ADD_NEWER = 6;
        const uint CERT_STORE_ADD_NEWER_INHERIT_PROPERTIES = 7;

        //the lowest 8 bits is the provider type.
        const uint PROV_GOST_94_DH = 71;
        /// <summary>
        /// The provider type numbers are small integers in the low byte. Keys of the provider cache
        /// below are compared by exact value.
        /// </summary>
        const uint PROV_GOST_2001_DH = 75;
        const uint PROV_GOST_2012 = 80;
        const uint PROV_GOST_2012_Strong = 81;
        /// <summary>
        /// Type 2 is not in the GOST range used by the other entries. It is matched only by its
        /// exact value.
        /// </summary>
        const uint PROV_VipNetCSP = 2;
        const uint PROV_VipNetCSP2012_256 = 77;
        const uint PROV_VipNetCSP2012_512 = 78;

        /// <summary>
        /// Context flags, some combinable. With CRYPT_VERIFYCONTEXT no key container is opened, so
        /// operations that need a private key fail on that context.
        /// </summary>
        const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        const uint CRYPT_NEWKEYSET = 0x00000008;
        const uint CRYPT_DELETEKEYSET = 0x00000010;
        const uint CRYPT_MACHINE_KEYSET = 0x00000020;
        const uint CRYPT_USER_KEYSET = 0x00001000;
        const uint CRYPT_SILENT = 0x00000040;
        const uint CRYPT_DEFAULT_CONTAINER_OPTIONAL = 0x00000080;
        /// <summary>
        /// The CRL distribution point name choice. It is a tag, not a flag.
        /// </summary>
        const uint CRL_DIST_POINT_NO_NAME = 0x0;
        const uint CRL_DIST_POINT_FULL_NAME = 0x1;
        const uint CRL_DIST_POINT_ISSUER_RDN_NAME = 0x2;

        /// <summary>
        /// Alternative name entry tags. Exactly one identifies each entry.
        /// </summary>
        const uint CERT_ALT_NAME_OTHER_NAME = 1;
        const uint CERT_ALT_NAME_RFC822_NAME = 2;
        const uint CERT_ALT_NAME_DNS_NAME = 3;
        const uint CERT_ALT_NAME_X400_ADDRESS = 4;
        const uint CERT_ALT_NAME_DIRECTORY_NAME = 5;
        const uint CERT_ALT_NAME_EDI_PARTY_NAME = 6;
        const uint CERT_ALT_NAME_URL = 7;
        const uint CERT_ALT_NAME_IP_ADDRESS = 8;
        const uint CERT_ALT_NAME_REGISTERED_ID = 9;

        /// <summary>
        /// The stored version is the certificate version minus one, so X.509 v3 is encoded as 2.
        /// </summary>
        const int CERT_V1 = 0;
        const int CERT_V2 = 1;
        const int CERT_V3 = 2;

        const int CERT_REQUEST_V1 = 0;

        /// <summary>
        /// Field selectors placed in the low word of the CERT_FIND_ values below.
        /// </summary>
        const int CERT_INFO_VERSION_FLAG = 1;
        const int CERT_INFO_SERIAL_NUMBER_FLAG = 2;
        const int CERT_INFO_SIGNATURE_ALGORITHM_FLAG = 3;
        const int CERT_INFO_ISSUER_FLAG = 4;
        const int CERT_INFO_NOT_BEFORE_FLAG = 5;
        const int CERT_INFO_NOT_AFTER_FLAG = 6;
        const int CERT_INFO_SUBJECT_FLAG = 7;
        const int CERT_INFO_SUBJECT_PUBLIC_KEY_INFO_FLAG = 8;
        const int CERT_INFO_ISSUER_UNIQUE_ID_FLAG = 9;
        const int CERT_INFO_SUBJECT_UNIQUE_ID_FLAG = 10;
        const int CERT_INFO_EXTENSION_FLAG = 11;

        internal const uint CERT_ID_ISSUER_SERIAL_NUMBER = 1;
        internal const uint CERT_ID_KEY_IDENTIFIER = 2;
        internal const uint CERT_ID_SHA1_HASH = 3;

        /// <summary>
        /// The compare kind goes in the upper 16 bits and a CERT_INFO_ field in the lower 16 bits.
        /// </summary>
        const int CERT_COMPARE_MASK = 0xFFFF;
        const int CERT_COMPARE_SHIFT = 16;
        const int CERT_COMPARE_ANY = 0;
        const int CERT_COMPARE_SHA1_HASH = 1;
        const int CERT_COMPARE_NAME = 2;
        const int CERT_COMPARE_ATTR = 3;
        const int CERT_COMPARE_MD5_HASH = 4;
        const int CERT_COMPARE_PROPERTY = 5;
        const int CERT_COMPARE_PUBLIC_KEY = 6;
        /// <summary>
        /// An alias of the SHA-1 compare, not a separate kind.
        /// </summary>
        const int CERT_COMPARE_HASH = CERT_COMPARE_SHA1_HASH;
        const int CERT_COMPARE_NAME_STR_A = 7;
        const int CERT_COMPARE_NAME_STR_W = 8;
        const int CERT_COMPARE_KEY_SPEC = 9;
        const int CERT_COMPARE_ENHKEY_USAGE = 10;
        const int CERT_COMPARE_CTL_USAGE = CERT_COMPARE_ENHKEY_USAGE;
        const int CERT_COMPARE_SUBJECT_CERT = 11;
        const int CERT_COMPARE_ISSUER_OF = 12;
        const int CERT_COMPARE_EXISTING = 13;
        const int CERT_COMPARE_SIGNATURE_HASH = 14;
        const int CERT_COMPARE_KEY_IDENTIFIER = 15;
        const int CERT_COMPARE_CERT_ID = 16;
        const int CERT_COMPARE_CROSS_CERT_DIST_POINTS = 17;
        const int CERT_COMPARE_PUBKEY_MD5_HASH = 18;
        const int CERT_COMPARE_SUBJECT_INFO_ACCESS = 19;

        /// <summary>
        /// CERT_COMPARE_ANY &lt;&lt; 16 = 0. Finding with this value enumerates every certificate.
        /// </summary>
        const int CERT_FIND_ANY = (CERT_COMPARE_ANY << CERT_COMPARE_SHIFT);
        /// <summary>
        /// 1 &lt;&lt; 16 = 0x00010000.
        /// </summary>
        const int CERT_FIND_SHA1_HASH = (CERT_COMPARE_SHA1_HASH << CERT_COMPARE_SHIFT);
        const int CERT_FIND_MD5_HASH = (CERT_COMPARE_MD5_HASH << CERT_COMPARE_SHIFT);
        const int CERT_FIND_SIGNATURE_HASH = (CERT_COMPARE_SIGNATURE_HASH << CERT_COMPARE_SHIFT);
        const int CERT_FIND_KEY_IDENTIFIER = (CERT_COMPARE_KEY_IDENTIFIER << CERT_COMPARE_SHIFT);
        const int CERT_FIND_HASH = CERT_FIND_SHA1_HASH;
        const int CERT_FIND_PROPERTY = (CERT_COMPARE_PROPERTY << CERT_COMPARE_SHIFT);
        const int CERT_FIND_PUBLIC_KEY = (CERT_COMPARE_PUBLIC_KEY << CERT_COMPARE_SHIFT);
        /// <summary>
        /// (2 &lt;&lt; 16) | 7 = 0x00020007, a name compare on the subject field.
        /// </summary>
        const int CERT_FIND_SUBJECT_NAME = (CERT_COMPARE_NAME << CERT_COMPARE_SHIFT | CERT_INFO_SUBJECT_FLAG);
        const int CERT_FIND_SUBJECT_ATTR = (CERT_COMPARE_ATTR << CERT_COMPARE_SHIFT | CERT_INFO_SUBJECT_FLAG);
        const int CERT_FIND_ISSUER_NAME = (CERT_COMPARE_NAME << CERT_COMPARE_SHIFT | CERT_INFO_ISSUER_FLAG);
        const int CERT_FIND_ISSUER_ATTR = (CERT_COMPARE_ATTR << CERT_COMPARE_SHIFT | CERT_INFO_ISSUER_FLAG);
        const int CERT_FIND_SUBJECT_STR_A = (CERT_COMPARE_NAME_STR_A << CERT_COMPARE_SHIFT | CERT_INFO_SUBJECT_FLAG);
        /// <summary>
        /// (8 &lt;&lt; 16) | 7 = 0x00080007. The string is matched as a wide-character substring of
        /// the subject.
        /// </summary>
        const int CERT_FIND_SUBJECT_STR_W = (CERT_COMPARE_NAME_STR_W << CERT_COMPARE_SHIFT | CERT_INFO_SUBJECT_FLAG);
        /// <summary>
        /// The unsuffixed name resolves to the wide-character form, which matches .NET strings.
        /// </summary>
        const int CERT_FIND_SUBJECT_STR = CERT_FIND_SUBJECT_STR_W;
        const int CERT_FIND_ISSUER_STR_A = (CERT_COMPARE_NAME_STR_A << CERT_COMPARE_SHIFT | CERT_INFO_ISSUER_FLAG);
        /// <summary>
        /// (8 &lt;&lt; 16) | 4 = 0x00080004, the issuer counterpart of CERT_FIND_SUBJECT_STR_W.
        /// </summary>
        const int CERT_FIND_ISSUER_STR_W = (CERT_COMPARE_NAME_STR_W << CERT_COMPARE_SHIFT | CERT_INFO_ISSUER_FLAG);
        const int CERT_FIND_ISSUER_STR = CERT_FIND_ISSUER_STR_W;
        const int CERT_FIND_KEY_SPEC = (CERT_COMPARE_KEY_SPEC << CERT_COMPARE_SHIFT);
        const int CERT_FIND_ENHKEY_USAGE = (CERT_COMPARE_ENHKEY_USAGE << CERT_COMPARE_SHIFT);
        const int CERT_FIND_CTL_USAGE = CERT_FIND_ENHKEY_USAGE;
        const int CERT_FIND_SUBJECT_CERT = (CERT_COMPARE_SUBJECT_CERT << CERT_COMPARE_SHIFT);
        const int CERT_FIND_ISSUER_OF = (CERT_COMPARE_ISSUER_OF << CERT_COMPARE_SHIFT);
        const int CERT_FIND_EXISTING = (CERT_COMPARE_EXISTING << CERT_COMPARE_SHIFT);
        const int CERT_FIND_CERT_ID = (CERT_COMPARE_CERT_ID << CERT_COMPARE_SHIFT);
        const int CERT_FIND_CROSS_CERT_DIST_POINTS = (CERT_COMPARE_CROSS_CERT_DIST_POINTS << CERT_COMPARE_SHIFT);
        const int CERT_FIND_PUBKEY_MD5_HASH = (CERT_COMPARE_PUBKEY_MD5_HASH << CERT_COMPARE_SHIFT);
        const int CERT_FIND_SUBJECT_INFO_ACCESS = (CERT_COMPARE_SUBJECT_INFO_ACCESS << CERT_COMPARE_SHIFT);


        /// <summary>
        /// Several names share a value (5, 9, 11 and 12 appear twice). They are aliases, not
        /// distinct types.
        /// </summary>
        const uint CERT_RDN_ANY_TYPE = 0;
        const uint CERT_RDN_ENCODED_BLOB = 1;
        const uint CERT_RDN_OCTET_STRING = 2;
        const uint CERT_RDN_NUMERIC_STRING = 3;
        const uint CERT_RDN_PRINTABLE_STRING = 4;
        const uint CERT_RDN_TELETEX_STRING = 5;
        const uint CERT_RDN_T61_STRING = 5;
        const uint CERT_RDN_VIDEOTEX_STRING = 6;
        const uint CERT_RDN_IA5_STRING = 7;
        const uint CERT_RDN_GRAPHIC_STRING = 8;
        const uint CERT_RDN_VISIBLE_STRING = 9;
        const uint CERT_RDN_ISO646_STRING = 9;
        const uint CERT_RDN_GENERAL_STRING = 10;
        const uint CERT_RDN_UNIVERSAL_STRING = 11;
        const uint CERT_RDN_INT4_STRING = 11;
        const uint CERT_RDN_BMP_STRING = 12;
        const uint CERT_RDN_UNICODE_STRING = 12;
        const uint CERT_RDN_UTF8_STRING = 13;

        /// <summary>
        /// The value type sits in the low byte and flags in the high byte. Mask before comparing
        /// with the types above.
        /// </summary>
        const uint CERT_RDN_TYPE_MASK = 0x000000FF;
        const uint CERT_RDN_FLAGS_MASK = 0xFF000000;

        /// <summary>
        /// These bits apply to the first byte of the key usage bit string.
        /// </summary>
        const byte CERT_DIGITAL_SIGNATURE_KEY_USAGE = 0x80;
        const byte CERT_NON_REPUDIATION_KEY_USAGE = 0x40;
        const byte CERT_KEY_ENCIPHERMENT_KEY_USAGE = 0x20;
        const byte CERT_DATA_ENCIPHERMENT_KEY_USAGE = 0x10;
        const byte CERT_KEY_AGREEMENT_KEY_USAGE = 0x08;
        const byte CERT_KEY_CERT_SIGN_KEY_USAGE = 0x04;
        const byte CERT_OFFLINE_CRL_SIGN_KEY_USAGE = 0x02;
        /// <summary>
        /// Has the same bit as the offline CRL sign usage.
        /// </summary>
        const byte CERT_CRL_SIGN_KEY_USAGE = 0x02;
        const byte CERT_ENCIPHER_ONLY_KEY_USAGE = 0x01;
        /// <summary>
        /// Has the same value as the digital signature bit, but it applies to the second byte of
        /// the key usage bit string, not the first.
        /// </summary>
        const byte CERT_DECIPHER_ONLY_KEY_USAGE = 0x80;

        //
        //  Algorithm Classes
        //

        const int ALG_CLASS_ANY = 0;
        /// <summary>
        /// The algorithm class sits in bits 13 to 15 of an ALG_ID, the type in bits 9 to 12, and
        /// the SID in the low 9 bits.
        /// </summary>
        const int ALG_CLASS_SIGNATURE = (1 << 13);
        const int ALG_CLASS_MSG_ENCRYPT = (2 << 13);
        const int ALG_CLASS_DATA_ENCRYPT = (3 << 13);
        const int ALG_CLASS_HASH = (4 << 13);
        const int ALG_CLASS_KEY_EXCHANGE = (5 << 13);
        const int ALG_CLASS_ALL = (7 << 13);

        //
        //  Algorithm types
        //

        const int ALG_TYPE_ANY = 0;
        /// <summary>
        /// Standard types run from 1 &lt;&lt; 9 to 6 &lt;&lt; 9. The GOST signature type above uses
        /// 7 &lt;&lt; 9.
        /// </summary>
        const int ALG_TYPE_DSS = (1 << 9);
        const int ALG_TYPE_RSA = (2 << 9);
        const int ALG_TYPE_BLOCK = (3 << 9);
        const int ALG_TYPE_STREAM = (4 << 9);
        const int ALG_TYPE_DH = (5 << 9);
        const int ALG_TYPE_SECURECHANNEL = (6 << 9);

        //
        //  OID function name specifier strings and OID group ids.
        //
        const uint CRYPT_HASH_ALG_OID_GROUP_ID = 1;
        /// <summary>
        /// OID group ids, used to narrow an OID lookup to one kind of algorithm.
        /// </summary>
        const uint CRYPT_ENCRYPT_ALG_OID_GROUP_ID = 2;
        const uint CRYPT_PUBKEY_ALG_OID_GROUP_ID = 3;
        const uint CRYPT_SIGN_ALG_OID_GROUP_ID = 4;
        const uint CRYPT_RDN_ATTR_OID_GROUP_ID = 5;
        const uint CRYPT_EXT_OR_ATTR_OID_GROUP_ID = 6;
        const uint CRYPT_ENHKEY_USAGE_OID_GROUP_ID = 7;
        const uint CRYPT_POLICY_OID_GROUP_ID = 8;
        const uint CRYPT_TEMPLATE_OID_GROUP_ID = 9;
        const uint CRYPT_KDF_OID_GROUP_ID = 10;
        /// <summary>
        /// Equal to the KDF group, marking it as the highest group id.
        /// </summary>
        const uint CRYPT_LAST_OID_GROUP_ID = 10;

        //
        //  OID function set and execute flags for recognized predefined or extension
        //  and reserved OIDs. Zero means to use the default OID lookup.
        //
        const uint CRYPT_OID_DISABLE_SEARCH_DS_FLAG = 0x80000000;

        /// <summary>
        /// Standard hash SIDs. SHA and SHA1 are aliases for 4.
        /// </summary>
        const int ALG_SID_MD2 = 1;
        const int ALG_SID_MD4 = 2;
        const int ALG_SID_MD5 = 3;
        const int ALG_SID_SHA = 4;
        const int ALG_SID_SHA1 = 4;
        const int ALG_SID_MAC = 5;
        const int ALG_SID_RIPEMD = 6;
        const int ALG_SID_RIPEMD160 = 7;
        const int ALG_SID_SSL3SHAMD5 = 8;
        const int ALG_SID_HMAC = 9;
        const int ALG_SID_TLS1PRF = 10;
        const int ALG_SID_HASH_REPLACE_OWF = 11;
        const int ALG_SID_SHA_256 = 12;
        const int ALG_SID_SHA_384 = 13;
        const int ALG_SID_SHA_512 = 14;

        /// <summary>
        /// 32768 | 0 | 4 = 32772 (0x8004).
        /// </summary>
        const int CALG_SHA1 = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_SHA);

        /// <summary>
        /// Certificate context property ids. Values 92 to 32767 are reserved; application-defined
        /// ids are kept between 32768 and 65535.
        /// </summary>
        const int CERT_KEY_PROV_HANDLE_PROP_ID = 1;
        const int CERT_KEY_PROV_INFO_PROP_ID = 2;
        const int CERT_SHA1_HASH_PROP_ID = 3;
        const int CERT_MD5_HASH_PROP_ID = 4;
        const int CERT_HASH_PROP_ID = CERT_SHA1_HASH_PROP_ID;
        const int CERT_KEY_CONTEXT_PROP_ID = 5;
        const int CERT_KEY_SPEC_PROP_ID = 6;
        const int CERT_IE30_RESERVED_PROP_ID = 7;
        const int CERT_PUBKEY_HASH_RESERVED_PROP_ID = 8;
        const int CERT_ENHKEY_USAGE_PROP_ID = 9;
        const int CERT_CTL_USAGE_PROP_ID = CERT_ENHKEY_USAGE_PROP_ID;
        const int CERT_NEXT_UPDATE_LOCATION_PROP_ID = 10;
        const int CERT_FRIENDLY_NAME_PROP_ID = 11;
        const int CERT_PVK_FILE_PROP_ID = 12;
        const int CERT_DESCRIPTION_PROP_ID = 13;
        const int CERT_ACCESS_STATE_PROP_ID = 14;
        const int CERT_SIGNATURE_HASH_PROP_ID = 15;
        const int CERT_SMART_CARD_DATA_PROP_ID = 16;
        const int CERT_EFS_PROP_ID = 17;
        const int CERT_FORTEZZA_DATA_PROP_ID = 18;
        const int CERT_ARCHIVED_PROP_ID = 19;
        const int CERT_KEY_IDENTIFIER_PROP_ID = 20;
        const int CERT_AUTO_ENROLL_PROP_ID = 21;
        const int CERT_PUBKEY_ALG_PARA_PROP_ID = 22;
        const int CERT_CROSS_CERT_DIST_POINTS_PROP_ID = 23;
        const int CERT_ISSUER_PUBLIC_KEY_MD5_HASH_PROP_ID = 24;
        const int CERT_SUBJECT_PUBLIC_KEY_MD5_HASH_PROP_ID = 25;
        const int CERT_ENROLLMENT_PROP_ID = 26;
        const int CERT_DATE_STAMP_PROP_ID = 27;
        const int CERT_ISSUER_SERIAL_NUMBER_MD5_HASH_PROP_ID = 28;
        const int CERT_SUBJECT_NAME_MD5_HASH_PROP_ID = 29;
        const int CERT_EXTENDED_ERROR_INFO_PROP_ID = 30;
        const int CERT_RENEWAL_PROP_ID = 64;
        const int CERT_ARCHIVED_KEY_HASH_PROP_ID = 65;
        const int CERT_AUTO_ENROLL_RETRY_PROP_ID = 66;
        const int CERT_AIA_URL_RETRIEVED_PROP_ID = 67;
        const int CERT_AUTHORITY_INFO_ACCESS_PROP_ID = 68;
        const int CERT_BACKED_UP_PROP_ID = 69;
        const int CERT_OCSP_RESPONSE_PROP_ID = 70;
        const int CERT_REQUEST_ORIGINATOR_PROP_ID = 71;
        const int CERT_SOURCE_LOCATION_PROP_ID = 72;
        const int CERT_SOURCE_URL_PROP_ID = 73;
        const int CERT_NEW_KEY_PROP_ID = 74;
        const int CERT_OCSP_CACHE_PREFIX_PROP_ID = 75;
        const int CERT_SMART_CARD_ROOT_INFO_PROP_ID = 76;
        const int CERT_NO_AUTO_EXPIRE_CHECK_PROP_ID = 77;
        const int CERT_NCRYPT_KEY_HANDLE_PROP_ID = 78;
        const int CERT_HCRYPTPROV_OR_NCRYPT_KEY_HANDLE_PROP_ID = 79;
        const int CERT_SUBJECT_INFO_ACCESS_PROP_ID = 80;
        const int CERT_CA_OCSP_AUTHORITY_INFO_ACCESS_PROP_ID = 81;
        const int CERT_CA_DISABLE_CRL_PROP_ID = 82;
        const int CERT_ROOT_PROGRAM_CERT_POLICIES_PROP_ID = 83;
        const int CERT_ROOT_PROGRAM_NAME_CONSTRAINTS_PROP_ID = 84;
        const int CERT_SUBJECT_OCSP_AUTHORITY_INFO_ACCESS_PROP_ID = 85;
        const int CERT_SUBJECT_DISABLE_CRL_PROP_ID = 86;
        const int CERT_CEP_PROP_ID = 87;
        const int CERT_SIGN_HASH_CNG_ALG_PROP_ID = 89;
        const int CERT_SCARD_PIN_ID_PROP_ID = 90;
        const int CERT_SCARD_PIN_INFO_PROP_ID = 91;
        const int CERT_FIRST_RESERVED_PROP_ID = 92;
        const int CERT_LAST_RESERVED_PROP_ID = 32767;
        const int CERT_FIRST_USER_PROP_ID = 32768;
        const int CERT_LAST_USER_PROP_ID = 65535;



        /// <summary>
        /// Provider parameter ids. The enumerating ones (PP_ENUMALGS, PP_ENUMCONTAINERS) are read
        /// first with CRYPT_FIRST and then repeatedly with CRYPT_NEXT until the provider reports no
        /// more items.
        /// </summary>
        const int PP_ENUMALGS = 1;
        const int PP_ENUMCONTAINERS = 2;
        const int PP_IMPTYPE = 3;
        const int PP_NAME = 4;
        const int PP_VERSION = 5;
        const int PP_VERSION_EX = 138;
        const int PP_CONTAINER = 6;
        const int PP_CHANGE_PASSWORD = 7;
        const int PP_KEYSET_SEC_DESCR = 8; // get/set security descriptor of keyset 
        const int PP_CERTCHAIN = 9; // for retrieving certificates from tokens
        const int PP_KEY_TYPE_SUBTYPE = 10;
        const int PP_PROVTYPE = 16;
        const int PP_KEYSTORAGE = 17;
        const int PP_APPLI_CERT = 18;
        const int PP_SYM_KEYSIZE = 19;
        const int PP_SESSION_KEYSIZE = 20;
        const int PP_UI_PROMPT = 21;
        const int PP_ENUMALGS_EX = 22;
        const int PP_ENUMMANDROOTS = 25;
        const int PP_ENUMELECTROOTS = 26;
        const int PP_KEYSET_TYPE = 27;
        const int PP_ADMIN_PIN = 31;
        const int PP_KEYEXCHANGE_PIN = 32;
        const int PP_SIGNATURE_PIN = 33;
        const int PP_SIG_KEYSIZE_INC = 34;
        const int PP_KEYX_KEYSIZE_INC = 35;
        const int PP_UNIQUE_CONTAINER = 36;
        const int PP_FQCN = 111;
        const int PP_SGC_INFO = 37;
        const int PP_USE_HARDWARE_RNG = 38;
        const int PP_KEYSPEC = 39;
        const int PP_ENUMEX_SIGNING_PROT = 40;
        const int PP_CRYPT_COUNT_KEY_USE = 41;
        const int PP_USER_CERTSTORE = 42;
        const int PP_SMARTCARD_READER = 43;
        const int PP_SMARTCARD_GUID = 45;
        const int PP_ROOT_CERTSTORE = 46;
        /// <summary>
        /// Provider parameters for the default algorithm OIDs, in a range above the standard ones.
        /// </summary>
        const int PP_HASHOID = 92;
        const int PP_CIPHEROID = 93;
        const int PP_SIGNATUREOID = 94;
        const int PP_DHOID = 95;
        /// <summary>
        /// Enumeration flags that go with PP_ENUM parameters. CRYPT_FIRST restarts the enumeration
        /// from the beginning.
        /// </summary>
        const int CRYPT_FIRST = 1;
        const int CRYPT_NEXT = 2;
        const int CRYPT_SGC_ENUM = 4;
        const int PP_SIGNATURE_KEY_FP = 211;
        const int PP_EXCHANGE_KEY_FP = 212;
        const int PP_CHANGE_PIN = 108;
        const int PP_HCRYPTPROV = 109;
        const int PP_SAME_MEDIA = 124;
        const int PP_SELFTEST = 145;

        /// <summary>
        /// Security information bits. They are combinable and select which parts of a keyset
        /// security descriptor are read or written.
        /// </summary>
        const uint OWNER_SECURITY_INFORMATION = 0x00000001;
        const uint GROUP_SECURITY_INFORMATION = 0x00000002;
        const uint DACL_SECURITY_INFORMATION = 0x00000004;
        const uint SACL_SECURITY_INFORMATION = 0x00000008;
        const uint LABEL_SECURITY_INFORMATION = 0x00000010;


        const int KP_IV = 1;     // DATA -Initialization vector. Setting this property specifies an initialization vector (IV) ; getting it returns the current IV.
        const int KP_SALT = 2;     // DATA -Salt value. Setting this property specifies salt data for a session key; getting it returns the current salt data..
        const int KP_PADDING = 3;     // DWORD -Padding values. Possible padding values are described in the following table. Must be set. Getting this property returns the current padding mode.
        const int KP_MODE = 4;     // DWORD - Mode. Possible mode values are described in the following table. Getting this property returns the current mode.
        const int KP_MODE_BITS = 5;     // DWORD - Mode bits. The number of bits to feed back or shift per operation for cipher feedback (CFB) and OFB (OFB) modes. If not set, defaults to the block size of the cipher.
        const int KP_PERMISSIONS = 6;     // DWORD - User permissions and access rights for a key. HIWORD() references the CAPI 1.0 permissions and LOWORD() references the CAPI 2.0 access rights.
        const int KP_ALGID = 7;     // DWORD - Identifier indicating the algorithm associated with a key. Getting this property returns the identifier indicating the cryptographic service provider (CSP) implementation of this algorithm on the system, and does not necessarily reflect the ALG_ID that was passed to an algorithm-specific function (such as CryptGenKey or CryptDeriveKey). For example, calls to CryptGetKeyParam return an ALG_ID of CALG_RC2, even if CRYPT_NEWKEYSET was specified when CryptGenKey, CryptDeriveKey, or CryptImportKey was called to create the key.
        const int KP_BLOCKLEN = 8;     // DWORD - Block size for a block cipher, in bits, and must be a multiple of 8.
        const int KP_KEYLEN = 9;     // DWORD - Length of a key, in bits. This parameter is used to retrieve variable-length keys, such as those for RC2 and RC4. To return the length of a variable-length key, the value of dwKeyLen must be set to the default size of the key, in bits. If an application requires more information about a key, then that information must be documented by the CSP vendor
        const int KP_SALT_EX = 10;    // DATA_BLOB - Length of salt (in bytes)
        const int KP_P = 11;    // DATA_BLOB - Diffie-Hellman modulus
        const int KP_G = 12;    // DATA_BLOB - Diffie-Hellman base
        const int KP_Q = 13;    // DATA_BLOB DSS sub-prime
        const int KP_X = 14;    // DATA_BLOB Diffie-Hellman X value
        const int KP_Y = 15;    // DATA_BLOB Y value
        const int KP_RA = 16;    // DATA_BLOB RA SChannel special value
        const int KP_RB = 17;    // DATA_BLOB RB SChannel special value
        const int KP_INFO = 18;    // DATA_BLOB For internal use only
        const int KP_EFFECTIVE_KEYLEN = 19;    // DWORD    Effective key length for the session key.
        const int KP_SCHANNEL_ALG = 20;    // DATA_BLOB     SChannel algorithms
        const int KP_CLIENT_RANDOM = 21;    // DATA_BLOB     SChannel client random data
        const int KP_SERVER_RANDOM = 22;    // DATA_BLOB     SChannel server random data
        const int KP_RP = 23;    // DATA_BLOB     DH Public value (GY)
        const int KP_PRECOMP_MD5 = 24;    // DATA_BLOB     SChannel pre-computed MD5 hash value
        const int KP_PRECOMP_SHA = 25;    // DATA_BLOB     SChannel pre-computed SHA hash value
        const int KP_CERTIFICATE = 26;    // DATA_BLOB     SChannel server certificate for verification at client
        const int KP_CLEAR_KEY = 27;    // DATA_BLOB SChannel clear key for verification at client
        const int KP_PUB_EX_LEN = 28;    // DWORD Length of the exponent of the public key.
        const int KP_PUB_EX_VAL = 29;    // DWORD Public key exponent
        const int KP_KEYVAL = 30;    // DWORD     For internal use only
        const int KP_ADMIN_PIN = 31;    // DWORD PIN protecting the Cryptographic Administrator role
        const int KP_KEYEXCHANGE_PIN = 32;    // DWORD PIN protecting the Key Exchange Keypair
        const int KP_SIGNATURE_PIN = 33;    // DWORD PIN protecting the Signature KeyPair
        const int KP_PREHASH = 34;    // DWORD     For internal use only
        const int KP_ROUNDS = 35;    // DWORD     For internal use only
        const int KP_OAEP_PARAMS = 36;    // DATA_BLOB Parameter information for encoding using RSA-OAEP (a DATA_BLOB comprised of either (NULL, 0) or pbLabel, cbLabel)
        const int KP_CMS_KEY_INFO = 37;    // DATA_BLOB For internal use only
        const int KP_CMS_DH_KEY_INFO = 38;    // DATA_BLOB For internal use only
        const int KP_PUB_PARAMS = 39;    // DATA_BLOB Parameter information for public key encryption (a DATA_BLOB comprised of either (NULL, 0) or pbThumbprint, cbThumbprint)
        const int KP_VERIFY_PARAMS = 40;    // DATA_BLOB For internal use only
        const int KP_HIGHEST_VERSION = 41;    // DWORD     For internal use only
        const int KP_GET_USE_COUNT = 42;    // DATA_BLOB For internal use only
        const int KP_PIN_ID = 43;     // DWORD - Pin ID (CRYPT_PIN_xxx) to set or get info of.
        const int KP_PIN_INFO = 44;     // DATA_BLOB - PIN to set for dwPinId (NULL to clear) or contains info for dwPinId on a get. 
        const int KP_FP = 107;     // DATA -Thumbprint. SHA1 thumbprint of the cert this key is associated with. 
        const int KP_EXPORTID = 108;    // DWORD - Identifier of key 

        /// <summary>
        /// Padding mode values for KP_PADDING. They are single values.
        /// </summary>
        const int PKCS5_PADDING = 1;         // PKCS 5 (sec 6.2) padding method
        const int RANDOM_PADDING = 2;
        const int ZERO_PADDING = 3;

        /// <summary>
        /// Cipher mode values for KP_MODE. They are single values.
        /// </summary>
        const int CRYPT_MODE_CBC = 1;         // Cipher block chaining
        const int CRYPT_MODE_ECB = 2;         // Electronic code book
        const int CRYPT_MODE_OFB = 3;         // Output feedback mode
        const int CRYPT_MODE_CFB = 4;         // Cipher feedback mode
        const int CRYPT_MODE_CTS = 5;         // Cipher text stealing

        // key permissions bits, as accessed by get/set key param w/dwParam = KP_PERMISSIONS


        const int CRYPT_ENCRYPT = 0x0001;   // Allow encryption
        /// <summary>
        /// Permission bits within KP_PERMISSIONS, which can be combined.
        /// </summary>
        const int CRYPT_DECRYPT = 0x0002;   // Allow decryption
        const int CRYPT_EXPORT = 0x0004;   // Allow key to be exported
        const int CRYPT_READ = 0x0008;   // Allow parameters to be read
        const int CRYPT_WRITE = 0x0010;   // Allow parameters to be set
        const int CRYPT_MAC = 0x0020;   // Allow MACs to be used with key
        const int CRYPT_EXPORT_KEY = 0x0040;   // Allow key to be used for exporting keys
        const int CRYPT_IMPORT_KEY = 0x0080;   // Allow key to be used for importing keys
        const int CRYPT_ARCHIVE = 0x0100;   // Allow key to be archived


        // Flags values for use in encrypt and decrypt functions
        // and key and key pair generation
        const uint CRYPT_EXPORTABLE = 0x00000001;   // Key can be exported
        /// <summary>
        /// Generation and import flags, which can be combined.
        /// </summary>
        const uint CRYPT_USER_PROTECTED = 0x00000002;   // Alert the user of keys use
        const uint CRYPT_CREATE_SALT = 0x00000004;   // Create the keys salt
        const uint CRYPT_UPDATE_KEY = 0x00000008;   // Update a key?
        const uint CRYPT_NO_SALT = 0x00000010;   // Don't use a salt
        const uint CRYPT_PREGEN = 0x00000040;
        // Used in the export/import functions
        const uint CRYPT_RECIPIENT = 0x00000010;
        /// <summary>
        /// Shares bit 0x40 with CRYPT_PREGEN. Which meaning applies depends on the call the flag is
        /// passed to.
        /// </summary>
        const uint CRYPT_INITIATOR = 0x00000040;
        // Store the key on the server - net detect
        // Server flag from Schannel - NT5 only
        const uint CRYPT_ONLINE = 0x00000080;
        // SChannel flag
        const uint CRYPT_SF = 0x00000100;
        // Create an Initialization vector (IV) for encryption
        const uint CRYPT_CREATE_IV = 0x00000200;
        // Key Encryption Key
        const uint CRYPT_KEK = 0x00000400;
        // Session Key
        const uint CRYPT_DATA_KEY = 0x00000800;
        //  key only in memory
        const uint CRYPT_VOLATILE = 0x00001000;
        // Has the key been 'sanctioned'
        const uint CRYPT_SGCKEY = 0x00002000;
        // The key is archiveable flag.
        const uint CRYPT_ARCHIVABLE = 0x00004000;
        // value 0x00008000 is used by cryptuiapi, don't conflict
        // Force prompt for encryption
        const uint CRYPT_FORCE_KEY_PROTECTION_HIGH = 0x00008000;

        // Private store key file flags
        const uint REPORT_NO_PRIVATE_KEY = 0x0001;
        /// <summary>
        /// Flags for exporting certificates together with their keys.
        /// </summary>
        const uint REPORT_NOT_ABLE_TO_EXPORT_PRIVATE_KEY = 0x0002;
        const uint EXPORT_PRIVATE_KEYS = 0x0004;
        // pkcs12 export flags
        const uint PKCS12_NO_PERSIST_KEY = 0x8000;
        const uint PKCS12_INCLUDE_EXTENDED_PROPERTIES = 0x0010;
        // RSA key types
        const uint RSA1024BIT_KEY = 0x04000000;

        /// <summary>
        /// Subject kind for certificate signature verification. It must match the kind of pointer
        /// passed with it.
        /// </summary>
        const uint CRYPT_VERIFY_CERT_SIGN_SUBJECT_BLOB = 1;
        const uint CRYPT_VERIFY_CERT_SIGN_SUBJECT_CERT = 2;
        const uint CRYPT_VERIFY_CERT_SIGN_SUBJECT_CRL = 3;
        const uint CRYPT_VERIFY_CERT_SIGN_SUBJECT_OCSP_BASIC_SIGNED_RESPONSE = 4;

        /// <summary>
        /// Issuer kind for the same call.
        /// </summary>
        const uint CRYPT_VERIFY_CERT_SIGN_ISSUER_PUBKEY = 1;
        const uint CRYPT_VERIFY_CERT_SIGN_ISSUER_CERT = 2;
        const uint CRYPT_VERIFY_CERT_SIGN_ISSUER_CHAIN = 3;
        const uint CRYPT_VERIFY_CERT_SIGN_ISSUER_NULL = 4;

        /// <summary>
        /// Hash parameter ids.
        /// </summary>
        const uint HP_ALGID = 0x0001;  // Hash algorithm
        const uint HP_HASHVAL = 0x0002;  // Hash value
        const uint HP_HASHSIZE = 0x0004;  // Hash value size
        const uint HP_HMAC_INFO = 0x0005;  // information for creating an HMAC
        const uint HP_TLS1PRF_LABEL = 0x0006;    // label for TLS1 PRF
        const uint HP_TLS1PRF_SEED = 0x0007;    // seed for TLS1 PRF
        const uint HP_HASHSTARTVECT = 0x0008;    // For internal use only
        const uint HP_HASHCOPYVAL = 0x0009;     // For internal use only
        const uint HP_OID = 0x000A;      // OID for alg specific processing
        const uint HP_OPEN = 0x000B;      // CAPI 2.0 handles open hash
        /// <summary>
        /// Out of sequence with the neighbouring HP_ values (0x11 follows 0x10). It is a
        /// provider-specific id.
        /// </summary>
        const uint HP_KEYMIXSTART = 0x11;
        const uint HP_OPAQUEBLOB = 0x000C;   // Opaque internal blob for CSP use
        const uint HP_R2_SIGN = 0x000D;      // Store CAPI 1.0 R2 signature for SGC check
        const uint HP_R_SIGN = 0x000E;   // Store CAPI 1.0 R signature for SGC check
        const uint HP_S2_SIGN = 0x000F;  // Store CAPI 1.0 S2 signature for SGC check
        const uint HP_KEYSPEC_SIGN = 0x0010; // Store CAPI 1.0 keyspec signature for SGC check

        /// <summary>
        /// Key kinds for looking up OID information. The kind decides whether the key argument is
        /// read as an OID string, a name, or an algorithm id.
        /// </summary>
        const uint CRYPT_OID_INFO_OID_KEY = 1;
        const uint CRYPT_OID_INFO_NAME_KEY = 2;
        const uint CRYPT_OID_INFO_ALGID_KEY = 3;
        const uint CRYPT_OID_INFO_SIGN_KEY = 4;

        const uint CRYPT_OID_INFO_CNG_ALGID_KEY = 5;
        const uint CRYPT_OID_INFO_CNG_SIGN_KEY = 6;

        /// <summary>
        /// Recipient kind tags in CMS recipient info.
        /// </summary>
        internal const uint CMSG_KEY_TRANS_RECIPIENT = 1;
        internal const uint CMSG_KEY_AGREE_RECIPIENT = 2;
        internal const uint CMSG_MAIL_LIST_RECIPIENT = 3;
        /// <summary>
        /// PIN kinds stored in a single byte.
        /// </summary>
        private const byte CRYPT_PIN_PASSWD = 0;
        private const byte CRYPT_PIN_ENCRYPTION = 1;
        private const byte CRYPT_PIN_NK = 2; // kind of PIN. NK = N key. The NK PIN protects all the N keys in the key container. The NK PIN is required before any key is opened when the NK PIN is defined. 
        private const byte CRYPT_PIN_UNKNOWN = 3;
        private const byte CRYPT_PIN_QUERY = 4; // to request PIN cache status
        private const byte CRYPT_PIN_CLEAR = 5; //  to clear all PINs from cache
        private const byte CRYPT_PIN_HARDWARE_PROTECTION = 6; // new flag allowing PIN cache to handle "Use PIN for each operation" case
        private const byte CRYPT_PIN_FKC_EKE = 7; // flag that informs that passed pin is Full-Key-Container-EKE-PIN, ekePin cached on JaCarta CSP level only, without wizard internals

        const uint CMC_TAGGED_CERT_REQUEST_CHOICE = 1;
        /// <summary>
        /// All bits set. This value is passed as the content length when streaming a message whose
        /// total size is not known in advance.
        /// </summary>
        const uint CMSG_INDEFINITE_LENGTH = 0xFFFFFFFF;
        #endregion

        /// <summary>
        /// Destination for streamed message output. It must be assigned before any streamed
        /// operation writes to it.
        /// </summary>
        private Stream writeStream;
        /// <summary>
        /// Cache of installed providers, keyed by provider type. It is static, so it is shared by
        /// all instances in the process, and it stays null until it is filled.
        /// </summary>
        private static Dictionary<uint, List<CPCrypto_PInvoke.ProviderInfo>> _InstalledProviders;
    }
}
