/*
 * Manages key containers of a CryptoAPI provider through P/Invoke. It enumerates containers and
 * looks up their names, tests them, reads and writes their security descriptors, imports keys from
 * PFX blobs or CPCX exchange files, and validates certificates against a chain and a CRL. The
 * container methods each acquire a provider context from CryptoProviderName, CryptoProviderType
 * and storeLocation, where LocalMachine adds CRYPT_MACHINE_KEYSET, and release it before
 * returning. Native buffers come from a MemoryManager scoped by using. A CPCX file holds a
 * length-prefixed "CPCX" string, a version byte, a UInt32 provider type in version 2, then an
 * exchange section and a signature section. GetContainers fills ContainerNamesCache across calls,
 * and ImportContainer calls SwitchProvider, which changes the provider used by later calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;
using System.Security;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        #region container management

        /// <summary>
        /// Lists containers with PP_ENUMCONTAINERS on a context that opens no container. With Local
        /// the enumerated names are returned as they are. With Unique or FQCN each container is
        /// opened to read that name, and the result is cached in ContainerNamesCache by local name.
        /// When the very first enumeration call reports ERROR_NO_MORE_ITEMS, the method returns
        /// null rather than an empty list.
        /// </summary>
        public List<string> GetContainers(ContainerNameType GetNames = ContainerNameType.Local)
        {
            List<string> ret = new List<string>();
            IntPtr hProv = IntPtr.Zero;
            // CRYPT_VERIFYCONTEXT is needed because the container name passed below is null;
            // CRYPT_SILENT makes the provider fail instead of showing UI.
            uint Flag = NativeMethods.CRYPT_VERIFYCONTEXT | NativeMethods.CRYPT_SILENT;
            if (storeLocation == StoreLocation.LocalMachine) Flag |= NativeMethods.CRYPT_MACHINE_KEYSET;
            if (!NativeMethods.CryptAcquireContext(out hProv, null, CryptoProviderName, CryptoProviderType, Flag))
            {
                int LastWin32Error = Marshal.GetLastWin32Error();
                throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(LastWin32Error));
            }
            try
            {
                using (MemoryManager mem = new MemoryManager())
                {
                    UInt32 dataLen = 0;
                    UInt32 flags = NativeMethods.CRYPT_FIRST;
                    // This first call passes a null buffer, so it only reports a size; CRYPT_FIRST
                    // starts the enumeration from the beginning.
                    if (!NativeMethods.CryptGetProvParam(hProv, NativeMethods.PP_ENUMCONTAINERS, IntPtr.Zero, ref dataLen, flags))
                    {
                        int LastWin32Error = Marshal.GetLastWin32Error();
                        // No containers at all: the caller gets null, not a list.
                        if (LastWin32Error == NativeMethods.ERROR_NO_MORE_ITEMS) return null;
                        else throw new CryptoException("Ошибка при получении имен контейнеров!", new Win32Exception(LastWin32Error));
                    }
                    // The single size reported here is the buffer used for every name in the loop
                    // below.
                    IntPtr ptrData = mem.Alloc(dataLen);
                    // bufLen keeps the allocated size, because each CryptGetProvParam call
                    // overwrites dataLen with the length it wrote.
                    UInt32 bufLen = dataLen;
                    // A failed call, including the one at the end of the list, ends the loop; the
                    // error code is not inspected here.
                    while (NativeMethods.CryptGetProvParam(hProv, NativeMethods.PP_ENUMCONTAINERS, ptrData, ref dataLen, flags))
                    {
                        // After the first name, CRYPT_NEXT continues from where the provider left
                        // off.
                        flags = NativeMethods.CRYPT_NEXT;
                        // dataLen came back as this name's length; the next call needs the buffer size.
                        dataLen = bufLen;
                        // Container names are read as null-terminated ANSI strings.
                        var ContainerName = Marshal.PtrToStringAnsi(ptrData);
                        if (GetNames != ContainerNameType.Local)
                        {
                            // A cache hit skips reopening the container; the lookup matches on the
                            // local name only.
                            var cont_names = ContainerNamesCache.FirstOrDefault(a => a.Name == ContainerName);
                            if (cont_names == null) {
                                cont_names = new ContainerNames() { Name = ContainerName };
                                IntPtr hMeta = IntPtr.Zero;
                                // Opens the container itself, without CRYPT_SILENT. If it cannot
                                // be opened, continue drops it from the result without caching it,
                                // so a later call tries it again.
                                if (!NativeMethods.CryptAcquireContext(out hMeta, ContainerName, CryptoProviderName, CryptoProviderType, storeLocation == StoreLocation.LocalMachine ? NativeMethods.CRYPT_MACHINE_KEYSET : 0))
                                {
                                    continue;
                                }

                                try
                                {
                                    UInt32 dataSize = 0;
                                    // Two-call pattern: a null buffer returns the size, then a
                                    // buffer of that size receives the unique name.
                                    if (!NativeMethods.CryptGetProvParam(hMeta, NativeMethods.PP_UNIQUE_CONTAINER, IntPtr.Zero, ref dataSize, 0))
                                    {
                                        throw new CryptoException("Ошибка при получении имени контейнера", new Win32Exception(Marshal.GetLastWin32Error()));
                                    }
                                    IntPtr data = mem.Alloc(dataSize);
                                    if (!NativeMethods.CryptGetProvParam(hMeta, NativeMethods.PP_UNIQUE_CONTAINER, data, ref dataSize, 0))
                                    {
                                        throw new CryptoException("Ошибка при получении имени контейнера", new Win32Exception(Marshal.GetLastWin32Error()));
                                    }
                                    cont_names.Unique = Marshal.PtrToStringAnsi(data);
                                    dataSize = 0;
                                    // The fully qualified name is read the same way, with dataSize
                                    // reset to zero first.
                                    if (!NativeMethods.CryptGetProvParam(hMeta, PP_FQCN, IntPtr.Zero, ref dataSize, 0))
                                    {
                                        throw new CryptoException("Ошибка при получении имени контейнера", new Win32Exception(Marshal.GetLastWin32Error()));
                                    }
                                    data = mem.Alloc(dataSize);
                                    if (!NativeMethods.CryptGetProvParam(hMeta, PP_FQCN, data, ref dataSize, 0))
                                    {
                                        throw new CryptoException("Ошибка при получении имени контейнера", new Win32Exception(Marshal.GetLastWin32Error()));
                                    }
                                    cont_names.FQCN = Marshal.PtrToStringAnsi(data);

                                    // The entry is cached only after both names were read; an
                                    // exception leaves the container uncached and propagates to
                                    // the caller.
                                    ContainerNamesCache.Add(cont_names);
                                }
                                finally
                                {
                                    // The per-container context is released even when a name query
                                    // throws.
                                    if (hMeta != IntPtr.Zero) NativeMethods.CryptReleaseContext(hMeta, 0);
                                }
                            }
                                
                            // The cached entry supplies whichever name kind was requested.
                            if(GetNames == ContainerNameType.Unique) ret.Add(cont_names.Unique);
                            else if (GetNames == ContainerNameType.FQCN) ret.Add(cont_names.FQCN);
                        }
                        else
                        {
                            ret.Add(ContainerName);
                        }
                    }

                }
            }
            finally
            {
                // The enumeration context is released on every path, including the early return of
                // null.
                if (hProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hProv, 0);
            }

            return ret;
        }

        /// <summary>
        /// Opens the named container silently and returns false if it cannot be opened. Name,
        /// Unique and FQCN are each filled only when their size query succeeds, so a name the
        /// provider does not report stays null while the method still returns true. A failure on
        /// the second call of a pair throws.
        /// </summary>
        public bool GetContainerNames(string ContainerName, out string Name, out string Unique, out string FQCN)
        {
            Name = FQCN = Unique = null;
            using (MemoryManager mem = new MemoryManager())
            {
                IntPtr hProv = IntPtr.Zero;
                uint Flag = NativeMethods.CRYPT_SILENT;
                if (storeLocation == StoreLocation.LocalMachine) Flag |= NativeMethods.CRYPT_MACHINE_KEYSET;
                // With CRYPT_SILENT, a container that would need user interaction to open fails
                // here instead of prompting.
                if (!NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, Flag))
                {
                    return false;
                }
                UInt32 dataSize = 0;
                // A false result from the size query is not an error here; it only leaves Name
                // null.
                if (NativeMethods.CryptGetProvParam(hProv, NativeMethods.PP_CONTAINER, IntPtr.Zero, ref dataSize, 0))
                {
                    IntPtr data = mem.Alloc(dataSize);
                    if (!NativeMethods.CryptGetProvParam(hProv, NativeMethods.PP_CONTAINER, data, ref dataSize, 0))
                    {
                        throw new CryptoException("Ошибка при получении имени контейнера", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    Name = Marshal.PtrToStringAnsi(data);
                }
                dataSize = 0;
                if (NativeMethods.CryptGetProvParam(hProv, NativeMethods.PP_UNIQUE_CONTAINER, IntPtr.Zero, ref dataSize, 0))
                {
                    IntPtr data = mem.Alloc(dataSize);
                    if (!NativeMethods.CryptGetProvParam(hProv, NativeMethods.PP_UNIQUE_CONTAINER, data, ref dataSize, 0))
                    {
                        throw new CryptoException("Ошибка при получении имени контейнера", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    Unique = Marshal.PtrToStringAnsi(data);
                }
                dataSize = 0;
                if (NativeMethods.CryptGetProvParam(hProv, PP_FQCN, IntPtr.Zero, ref dataSize, 0))
                {
                    IntPtr data = mem.Alloc(dataSize);
                    if (!NativeMethods.CryptGetProvParam(hProv, PP_FQCN, data, ref dataSize, 0))
                    {
                        throw new CryptoException("Ошибка при получении имени контейнера", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    FQCN = Marshal.PtrToStringAnsi(data);
                }

                // The context is released only on this normal path, just before returning true.
                if (hProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hProv, 0);
                return true;
            }
        }

        /// <summary>
        /// Treats a container as existing when it can be acquired silently. Any failure, whether
        /// absence, access denial or a need for UI, returns false, and exceptions are swallowed.
        /// </summary>
        public bool CheckContainerExist(string ContainerName)
        {
            IntPtr hProv = IntPtr.Zero;
            try
            {
                uint Flag = NativeMethods.CRYPT_SILENT;
                if (storeLocation == StoreLocation.LocalMachine) Flag |= NativeMethods.CRYPT_MACHINE_KEYSET;
                // A successful acquire is the whole existence test; the handle is released in
                // finally.
                if (!NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, Flag))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    // The release is wrapped so that a failure while releasing cannot replace the
                    // true or false result.
                    if (hProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hProv, 0);
                }
                catch { }
            }
        }

        /// <summary>
        /// Opens the container without CRYPT_SILENT, so the provider may interact with the user,
        /// and applies the password where the provider type supports it. It returns true when
        /// nothing throws. On any exception it returns false and sets error to the message, plus a
        /// newline and the inner message when there is one.
        /// </summary>
        public bool TestContainer(string ContainerName, string ContainerPassword, out string error)
        {
            bool ret = false;
            error = null;
            IntPtr hProv = IntPtr.Zero;
            try
            {
                using (MemoryManager mem = new MemoryManager())
                {
                    // Flag starts at zero here, unlike CheckContainerExist, so CRYPT_SILENT is not
                    // set.
                    uint Flag = 0;
                    if (storeLocation == StoreLocation.LocalMachine) Flag |= NativeMethods.CRYPT_MACHINE_KEYSET;
                    if (!NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, Flag))
                    {
                        throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    // Only the listed GOST and VipNet types receive the password; for any other
                    // type, a successful acquire is the whole test.
                    switch (CryptoProviderType)
                    {
                        case PROV_GOST_2001_DH:
                        case PROV_GOST_2012:
                        case PROV_GOST_2012_Strong:
                            // A null password skips setting the PINs; the KP_NOTAFTER read below
                            // still runs.
                            if (ContainerPassword != null)
                            {
                                // The same buffer is applied as both the exchange PIN and the
                                // signature PIN.
                                IntPtr pwd = mem.AllocData(ContainerPassword);
                                if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_KEYEXCHANGE_PIN, pwd, 0))
                                {
                                    throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                                if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_SIGNATURE_PIN, pwd, 0))
                                {
                                    throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                            }
                            {
                                // The KP_NOTAFTER value is read with the two-call pattern and then
                                // discarded; only whether the reads succeed matters, and a failure
                                // is reported as the container failing to load.
                                uint dataSize = 0;
                                if (!NativeMethods.CryptGetProvParam(hProv, KP_NOTAFTER, IntPtr.Zero, ref dataSize, 0))
                                {
                                    throw new CryptoException("Не удалось загрузить контейнер!", new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                                IntPtr data = mem.Alloc(dataSize);
                                if (!NativeMethods.CryptGetProvParam(hProv, KP_NOTAFTER, data, ref dataSize, 0))
                                {
                                    throw new CryptoException("Не удалось загрузить контейнер!", new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                            }
                            break;
                        case PROV_VipNetCSP2012_256:
                        case PROV_VipNetCSP2012_512:
                            if (ContainerPassword != null)
                            {
                                IntPtr pwd = mem.AllocData(ContainerPassword);
                                // VipNet types pass 1 as the flags argument where the GOST branch
                                // passes 0; no KP_NOTAFTER read follows for them.
                                if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_KEYEXCHANGE_PIN, pwd, 1))
                                {
                                    throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                                if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_SIGNATURE_PIN, pwd, 1))
                                {
                                    throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                            }
                            break;
                        default:
                            break;
                    }

                }
                // Returning from inside try still runs finally, so the context is released on
                // success.
                return true;
            }
            catch (Exception ex)
            {
                // ret is only ever false; every success path has already returned true.
                ret = false;
                error = ex.Message;
                // Example: a CryptoException whose inner Win32Exception says "Access is denied"
                // yields its message, a newline, then "Access is denied".
                if(ex.InnerException != null) error += "\n" + ex.InnerException.Message;
            }
            finally
            {
                try
                {
                    // Guarded so that a release failure cannot change the returned value.
                    if (hProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hProv, 0);
                }
                catch { }
            }

            return ret;
        }

        /// <summary>
        /// Reads the container's security descriptor in binary form and wraps it in a
        /// CryptoKeySecurity with the Access, Owner and Group sections. Every failure throws a
        /// CryptoException; the context is released in finally.
        /// </summary>
        public CryptoKeySecurity GetContainerSecurity(string ContainerName)
        {
            using (MemoryManager mem = new MemoryManager())
            {
                IntPtr hProv = IntPtr.Zero;
                if (!NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, storeLocation == StoreLocation.LocalMachine ? NativeMethods.CRYPT_MACHINE_KEYSET : 0))
                {
                    throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                }

                try
                {
                    uint dataSize = 0;
                    IntPtr data = IntPtr.Zero;
                    // The same flags value 0x07 is passed on the size call and on the data call,
                    // and again when writing in SetContainerSecurity.
                    if (!NativeMethods.CryptGetProvParam(hProv, NativeMethods.PP_KEYSET_SEC_DESCR, data, ref dataSize, 0x07))
                    {
                        throw new CryptoException("Не удалось получить security descriptor!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    data = mem.Alloc(dataSize);
                    if (!NativeMethods.CryptGetProvParam(hProv, NativeMethods.PP_KEYSET_SEC_DESCR, data, ref dataSize, 0x07))
                    {
                        throw new CryptoException("Не удалось получить security descriptor!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }

                    // dataSize now holds the length written by the second call, so exactly that
                    // many bytes are copied to the managed array.
                    byte[] rawData = new byte[dataSize];
                    Marshal.Copy(data, rawData, 0, rawData.Length);

                    var security = new CryptoKeySecurity();
                    // Only the Access, Owner and Group sections are applied from the raw
                    // descriptor.
                    security.SetSecurityDescriptorBinaryForm(rawData, AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);

                    return security;
                }
                finally
                {
                    if (hProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hProv, 0);
                }
            }
        }

        /// <summary>
        /// Writes a CryptoKeySecurity back to the container as its binary descriptor, using the
        /// same flags value that GetContainerSecurity reads with. Failures throw, and the context
        /// is released in finally.
        /// </summary>
        public void SetContainerSecurity(string ContainerName, CryptoKeySecurity security)
        {
            using (MemoryManager mem = new MemoryManager())
            {
                IntPtr hProv = IntPtr.Zero;
                if (!NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, storeLocation == StoreLocation.LocalMachine ? NativeMethods.CRYPT_MACHINE_KEYSET : 0))
                {
                    throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                }

                try
                {
                    // The binary form is copied to unmanaged memory because CryptSetProvParam
                    // takes a pointer.
                    byte[] data = security.GetSecurityDescriptorBinaryForm();
                    IntPtr rawData = mem.AllocData(data);

                    if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_KEYSET_SEC_DESCR, rawData, 0x07))
                    {
                        throw new CryptoException("Не удалось установить security descriptor!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                }
                finally
                {
                    if (hProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hProv, 0);
                }
            }
        }

        #endregion



        #region PFX management
        /// <summary>
        /// Reads only the CPCX header. BinaryReader.ReadString expects a 7-bit-encoded length, so
        /// the file begins 04 'C' 'P' 'C' 'X'. Version 1 carries no provider type and yields 0.
        /// Version 2 yields the next four bytes as a little-endian UInt32. Any other version, or a
        /// wrong tag, throws.
        /// </summary>
        public UInt32 GetCryptoProviderTypeFromExchangeContainer(byte[] data)
        {
            using (var s = new MemoryStream(data))
            {
                using (var r = new BinaryReader(s))
                {
                    if (r.ReadString() != "CPCX") throw new CryptoException("Неверный формат файла импорта!");
                    byte ver = r.ReadByte();
                    if (ver == 0x01) return 0;
                    if (ver == 0x02)
                    {
                        return r.ReadUInt32();
                    }
                    throw new CryptoException("Неверная версия файла импорта!");
                }
            }
        }

        /// <summary>
        /// Walks the exchange section, then the signature section, and returns the certificate of
        /// the first section that has both a key and a certificate; otherwise it returns null. A
        /// certificate length is present only after a non-zero key length, which is the same layout
        /// ImportContainer reads.
        /// </summary>
        public X509Certificate2 GetCertificateFromExchangeContainer(byte[] data)
        {
            uint len = 0;
            using (var s = new MemoryStream(data))
            {
                using (var r = new BinaryReader(s))
                {
                    if (r.ReadString() != "CPCX") throw new CryptoException("Неверный формат файла импорта!");
                    byte ver = r.ReadByte();
                    if (ver != 0x01)
                    {
                        // In version 2 the provider type is read and ignored, only to move past
                        // it.
                        if(ver == 0x02) r.ReadUInt32();
                        else throw new CryptoException("Неверная версия файла импорта!");
                    }
                    //ключ обмена
                    len = r.ReadUInt32();
                    if (len > 0)
                    {
                        // The key blob is skipped; only the certificate that follows it is parsed.
                        r.ReadBytes((Int32)len);
                        len = r.ReadUInt32();
                        // An exchange key without a certificate falls through to the signature
                        // section.
                        if (len > 0)
                        {
                            return new X509Certificate2(r.ReadBytes((Int32)len));
                        }
                    }
                    //ключ подписи
                    len = r.ReadUInt32();
                    if (len > 0)
                    {
                        r.ReadBytes((Int32)len);
                        len = r.ReadUInt32();
                        if (len > 0)
                        {
                            return new X509Certificate2(r.ReadBytes((Int32)len));
                        }
                    }
                }
            }
            // Reached when neither section has a key with a certificate attached.
            return null;
        }

        /// <summary>
        /// Key that wraps the exported keys of a CPCX container, derived from ExchangePassword
        /// (ImportContainer and ExportContainer must derive the same one).
        /// </summary>
        IntPtr _DeriveExchangeKey(MemoryManager mem, IntPtr hProv, string ExchangePassword)
        {
            // The caller owns the returned key handle and must destroy it; the hash is destroyed
            // inside this method on every path that gets past CryptCreateHash.
            IntPtr pHash = IntPtr.Zero;
            var IDHash = HashAlgID;
            // VipNet 2012 types hash with CALG_GR3411 in place of HashAlgID, so both sides of an
            // exchange must use the same provider type to derive matching keys.
            if (CryptoProviderType == PROV_VipNetCSP2012_256 || CryptoProviderType == PROV_VipNetCSP2012_512) IDHash = CALG_GR3411;
            if (!NativeMethods.CryptCreateHash(hProv, IDHash, IntPtr.Zero, 0, out pHash))
            {
                throw new CryptoException("Не удалось создать хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            // The password is hashed as UTF-8 bytes; the same password and provider type therefore
            // give the same derived key.
            var pwdbytes = Encoding.UTF8.GetBytes(ExchangePassword);
            IntPtr pwd = mem.AllocData(pwdbytes);
            if (!NativeMethods.CryptHashData(pHash, pwd, (uint)pwdbytes.Length, 0))
            {
                int err = Marshal.GetLastWin32Error();
                NativeMethods.CryptDestroyHash(pHash);
                throw new CryptoException("Не удалось вычислить хэш!", new Win32Exception(err));
            }
            // The managed copy of the password bytes is zeroed once it has been hashed.
            for (int i = 0; i < pwdbytes.Length; i++) pwdbytes[i] = 0;

            IntPtr hKex = IntPtr.Zero;
            // The key is derived with EncryptAlgID from the password hash and is created with
            // CRYPT_EXPORTABLE.
            if (!NativeMethods.CryptDeriveKey(hProv, EncryptAlgID, pHash, NativeMethods.CRYPT_EXPORTABLE, ref hKex))
            {
                int err = Marshal.GetLastWin32Error();
                NativeMethods.CryptDestroyHash(pHash);
                throw new CryptoException("Не удалось создать сессионный ключ!", new Win32Exception(err));
            }
            NativeMethods.CryptDestroyHash(pHash);

            // GOST and VipNet types switch the derived key's algorithm to the export variant
            // before it is used as the wrapping key in CryptImportKey. Provider types not listed
            // here get the key back unchanged.
            if (CryptoProviderType == PROV_GOST_2001_DH)
            {
                IntPtr pAlg = mem.AllocData(CALG_PRO_EXPORT);
                if (!NativeMethods.CryptSetKeyParam(hKex, NativeMethods.KP_ALGID, pAlg, 0))
                {
                    throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
                }
            }
            else if (CryptoProviderType == PROV_VipNetCSP)
            {
                IntPtr pAlg = mem.AllocData(CALG_PRO_EXPORT);
                // VipNet passes parameter id 108 where the GOST branches pass KP_ALGID.
                if (!NativeMethods.CryptSetKeyParam(hKex, 108, pAlg, 0))
                {
                    throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
                }
            }
            else if (CryptoProviderType == PROV_GOST_2012 || CryptoProviderType == PROV_GOST_2012_Strong)
            {
                // 2012 types use CALG_PRO12_EXPORT where the 2001 type uses CALG_PRO_EXPORT.
                IntPtr pAlg = mem.AllocData(CALG_PRO12_EXPORT);
                if (!NativeMethods.CryptSetKeyParam(hKex, NativeMethods.KP_ALGID, pAlg, 0))
                {
                    throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
                }
            }
            else if (CryptoProviderType == PROV_VipNetCSP2012_256 || CryptoProviderType == PROV_VipNetCSP2012_512)
            {
                IntPtr pAlg = mem.AllocData(CALG_PRO12_EXPORT);
                if (!NativeMethods.CryptSetKeyParam(hKex, 108, pAlg, 0))
                {
                    throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
                }
            }
            return hKex;
        }

        /// <summary>
        /// Accepts either a PFX blob or a CPCX file. For PFX, ContainerName and ContainerPassword
        /// are not used: keys go to the containers named inside the PFX, and the first certificate
        /// with key provider info is installed and returned. For CPCX, a new container
        /// ContainerName is created and filled from the file's sections, and the last certificate
        /// read is returned. A failure inside the import deletes the new container.
        /// </summary>
        public X509Certificate2 ImportContainer(string ContainerName, string ContainerPassword, string ExchangePassword, byte[] data, bool Exportable = true)
        {
            X509Certificate2 Certificate = null;
            using (MemoryManager mem = new MemoryManager())
            {
                uint len = 0;
                
                IntPtr pKeyBlob = IntPtr.Zero;
                // The blob points at an unmanaged copy of data that lives as long as mem.
                CRYPTOAPI_BLOB blob = new CRYPTOAPI_BLOB() { cbData = (uint)data.Length, pbData = mem.AllocData(data) };
                if (NativeMethods.PFXIsPFXBlob(ref blob))
                {
                    // The password is checked first, so a wrong password gets its own message
                    // before any import is attempted.
                    if (!NativeMethods.PFXVerifyPassword(ref blob, ExchangePassword, 0))
                    {
                        throw new CryptoException("Неверный пароль!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    uint dwFlags = 0x00000010;   
                    // Exportable adds CRYPT_EXPORTABLE to the keys that PFXImportCertStore
                    // creates; the keyset location follows storeLocation.
                    if (Exportable) dwFlags |= NativeMethods.CRYPT_EXPORTABLE;
                    if(storeLocation == StoreLocation.LocalMachine) dwFlags |= NativeMethods.CRYPT_MACHINE_KEYSET;
                    else dwFlags |= NativeMethods.CRYPT_USER_KEYSET;

                    IntPtr storeHandle = NativeMethods.PFXImportCertStore(ref blob, ExchangePassword, dwFlags);
                    if(storeHandle == IntPtr.Zero)
                    {
                        throw new CryptoException("Не удалось импортировать PFX!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    X509Certificate2 cert = null;
                    IntPtr pCertContext = IntPtr.Zero;
                    do
                    {
                        // Each call continues after the previous pCertContext; the loop stops at
                        // the first certificate that has key provider info.
                        pCertContext = NativeMethods.CertFindCertificateInStore(storeHandle, NativeMethods.X509_ASN_ENCODING | NativeMethods.PKCS_7_ASN_ENCODING, 0, NativeMethods.CERT_FIND_ANY, IntPtr.Zero, pCertContext);
                        // A null context means the search ran past the last certificate in the
                        // store.
                        if (pCertContext == IntPtr.Zero) break;

                        uint cbProvInfo = 0;
                        // The size query succeeds only for certificates that carry key provider
                        // info; others are skipped and the search continues from them.
                        if (NativeMethods.CertGetCertificateContextProperty(pCertContext, NativeMethods.CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref cbProvInfo))
                        {
                            IntPtr pProvInfo = mem.Alloc(cbProvInfo);
                            if (!NativeMethods.CertGetCertificateContextProperty(pCertContext, NativeMethods.CERT_KEY_PROV_INFO_PROP_ID, pProvInfo, ref cbProvInfo))
                            {
                                throw new CryptoException("Ошибка при получении информации о сертификате", new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            // The structure gives the name of the container the PFX key was
                            // imported into.
                            var provInfo = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pProvInfo, typeof(CRYPT_KEY_PROV_INFO));

                            // The X509Certificate2 constructor keeps its own duplicate of the context,
                            // so the context the search returned is freed here.
                            cert = new X509Certificate2(pCertContext);
                            NativeMethods.CertFreeCertificateContext(pCertContext);
                            // The certificate is installed under that container name, not under
                            // ContainerName.
                            InstallCertificate(provInfo.pwszContainerName, null, cert.RawData, true, true);
                            break;
                        }

                        
                    } while (pCertContext != IntPtr.Zero);
                    // cert is still null here when no certificate in the PFX had key provider
                    // info.
                    NativeMethods.CertCloseStore(storeHandle, 0);
                    return cert;
                }
                else
                {
                    // The provider is switched to the one recorded in the file before any context
                    // is acquired, and it stays switched after this method returns.
                    SwitchProvider(GetCryptoProviderTypeFromExchangeContainer(data));
                    IntPtr hProv = IntPtr.Zero;
                    // CRYPT_NEWKEYSET makes the acquire fail when ContainerName already exists, so
                    // an import never merges into an existing container.
                    uint Flag = NativeMethods.CRYPT_NEWKEYSET;
                    if (storeLocation == StoreLocation.LocalMachine) Flag |= NativeMethods.CRYPT_MACHINE_KEYSET;
                    if (!NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, Flag))
                    {
                        throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }

                    // Both PINs are set on the new container before any key is imported into it.
                    if (ContainerPassword != null)
                    {
                        IntPtr pwd = mem.AllocData(ContainerPassword);
                        if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_KEYEXCHANGE_PIN, pwd, 0))
                        {
                            throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                        if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_SIGNATURE_PIN, pwd, 0))
                        {
                            throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                    }
                    try
                    {
                        // Must match the key ExportContainer derives from the same password, or
                        // CryptImportKey fails on the wrapped blobs.
                        IntPtr hKex = _DeriveExchangeKey(mem, hProv, ExchangePassword);

                        using (var s = new MemoryStream(data))
                        {
                            using (var r = new BinaryReader(s))
                            {
                                if (r.ReadString() != "CPCX") throw new CryptoException("Неверный формат файла импорта!");
                                byte ver = r.ReadByte();
                                if (ver != 0x01)
                                {
                                    if (ver == 0x02)
                                    {
                                        // After SwitchProvider, a version 2 header must name the
                                        // provider type now in use.
                                        if(r.ReadUInt32() != CryptoProviderType) throw new CryptoException("Неверный тип криптопровайдера!");
                                    }
                                    else throw new CryptoException("Неверная версия файла импорта!");
                                }
                                //ключ обмена
                                len = r.ReadUInt32();
                                // A zero key length means the section has no key, and no
                                // certificate length follows.
                                if (len > 0)
                                {
                                    IntPtr hkeyExc = IntPtr.Zero;
                                    var buff = r.ReadBytes((Int32)len);
                                    pKeyBlob = mem.AllocData(buff);
                                    // CRYPT_EXPORTABLE is passed only when Exportable is set, so keys
                                    // imported with Exportable false cannot later be exported from
                                    // this container.
                                    if (!NativeMethods.CryptImportKey(hProv, pKeyBlob, len, hKex, Exportable ? NativeMethods.CRYPT_EXPORTABLE : 0, out hkeyExc))
                                    {
                                        throw new CryptoException("Не удалось импортировать ключ обмена!", new CryptographicException(Marshal.GetLastWin32Error()));
                                    }

                                    len = r.ReadUInt32();
                                    if (len > 0)
                                    {
                                        buff = r.ReadBytes((Int32)len);
                                        IntPtr cert = mem.AllocData(buff);
                                        Certificate = new X509Certificate2(buff);

                                        // The certificate goes both to the certificate store and
                                        // onto the key through KP_CERTIFICATE.
                                        _InstallCertificateToStore(hProv, ContainerName, buff);
                                        if (!NativeMethods.CryptSetKeyParam(hkeyExc, KP_CERTIFICATE, cert, 0))
                                        {
                                            throw new CryptoException("Не удалось установить сертификат в контейнер!", new Win32Exception(Marshal.GetLastWin32Error()));
                                        }
                                    }
                                    // Destroying the handle leaves the imported key in the
                                    // container.
                                    NativeMethods.CryptDestroyKey(hkeyExc);
                                }
                                
                                //ключ подписи
                                len = r.ReadUInt32();
                                // The signature section follows the exchange section and uses the
                                // same layout.
                                if (len > 0)
                                {
                                    IntPtr hkeySign = IntPtr.Zero;
                                    var buff = r.ReadBytes((Int32)len);
                                    pKeyBlob = mem.AllocData(buff);
                                    if (!NativeMethods.CryptImportKey(hProv, pKeyBlob, len, hKex, Exportable ? NativeMethods.CRYPT_EXPORTABLE : 0, out hkeySign))
                                    {
                                        throw new CryptoException("Не удалось импортировать ключ подписи!", new Win32Exception(Marshal.GetLastWin32Error()));
                                    }

                                    len = r.ReadUInt32();
                                    if (len > 0)
                                    {
                                        buff = r.ReadBytes((Int32)len);
                                        IntPtr cert = mem.AllocData(buff);
                                        // Overwrites any exchange certificate, so the signature
                                        // certificate is returned when both sections have one.
                                        Certificate = new X509Certificate2(buff);
                                        _InstallCertificateToStore(hProv, ContainerName, buff);
                                        if (!NativeMethods.CryptSetKeyParam(hkeySign, KP_CERTIFICATE, cert, 0))
                                        {
                                            throw new CryptoException("Не удалось установить сертификат в контейнер!", new Win32Exception(Marshal.GetLastWin32Error()));
                                        }
                                    }
                                    NativeMethods.CryptDestroyKey(hkeySign);
                                }
                                

                            }
                        }
                        // The wrapping key is destroyed after both sections have been imported.
                        NativeMethods.CryptDestroyKey(hKex);

                    }
                    catch
                    { 
                        // Deletion needs a fresh CryptAcquireContext with CRYPT_DELETEKEYSET,
                        // keeping only the machine-keyset bit of the original flags, so the
                        // half-filled container is removed.
                        NativeMethods.CryptReleaseContext(hProv, 0);
                        NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, (Flag & NativeMethods.CRYPT_MACHINE_KEYSET) | NativeMethods.CRYPT_DELETEKEYSET);
                        // Zeroed so that finally does not release the handle again; the delete
                        // call does not return a usable one.
                        hProv = IntPtr.Zero;
                        throw;
                    }
                    finally
                    {
                        if (hProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hProv, 0);
                    }
                }
            }
            // Null for CPCX when neither section carried a certificate.
            return Certificate;
        }
        #endregion

        #region certificate validation

        /// <summary>
        /// Проверяет сертификат на действительность
        /// </summary>
        /// <param name="cert">Сертификат, который необходимо проверить</param>
        /// <param name="sEKU">Если непустой, то также проверяет, что в EKU сертификата присутствует запрошенный</param>
        /// <returns>Результат проверки</returns>
        public X509ChainStatusFlags ValidateCertificate(X509Certificate2 cert, string sEKU)
        {
            DateTime? RevDate;
            // Validates at the current time, and the revocation date is discarded.
            return ValidateCertificate(cert, sEKU, DateTime.Now, out RevDate);
        }
        /// <summary>
        /// Проверяет сертификат на действительность
        /// </summary>
        /// <param name="cert">Сертификат, который необходимо проверить</param>
        /// <param name="sEKU">Если непустой, то также проверяет, что в EKU сертификата присутствует запрошенный</param>
        /// <returns>Результат проверки</returns>
        public X509ChainStatusFlags ValidateCertificate(X509Certificate2 cert, string sEKU, DateTime onDate)
        {
            DateTime? RevDate;
            // Same as the current-time overload, with the check made at onDate.
            return ValidateCertificate(cert, sEKU, onDate, out RevDate);
        }
        /// <summary>
        /// Chain checking runs with revocation turned off, so revocation is decided only by the CRL
        /// from UpdateCRLForCert. The CRL is consulted only when the chain check returned no flags.
        /// RevDate is set whenever the certificate is listed in a valid CRL, even if its revocation
        /// date falls after onDate.
        /// </summary>
        X509ChainStatusFlags ValidateCertificate(X509Certificate2 cert, string sEKU, DateTime onDate, out DateTime? RevDate)
        {
            RevDate = null;
            // The bool selects the machine chain context when the store location is LocalMachine.
            X509Chain chain = new X509Chain(storeLocation == StoreLocation.LocalMachine);

            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            // ToLocalTime leaves a Local value unchanged and treats an Unspecified value as UTC
            // before converting it.
            chain.ChainPolicy.VerificationTime = onDate.ToLocalTime();

            var validation = _ValidateCertificate(cert, sEKU, ref chain);

            if ((int)validation == 0)
            {
                var crlResult = UpdateCRLForCert(cert, null);
                // A CRL that is not valid leaves the result exactly as the chain check returned
                // it.
                if (crlResult.CRLValid)
                {
                    validation = validation & ~X509ChainStatusFlags.RevocationStatusUnknown;
                    validation = validation & ~X509ChainStatusFlags.OfflineRevocation;

                    if (crlResult.CertInCRL)
                    {
                        // Example: revoked on the 10th and checked for the 12th gives Revoked;
                        // checked for the 5th, no flag is added but RevDate is still the 10th.
                        if (crlResult.RevokeDate <= onDate.ToLocalTime())
                            validation |= X509ChainStatusFlags.Revoked;

                        RevDate = crlResult.RevokeDate;
                    }
                }
            }
            return validation;
        }
        #endregion

        /// <summary>
        /// Compares lengths first, then each byte in unmanaged memory; two zero-length blobs
        /// compare equal without any read.
        /// </summary>
        private bool EqualBlobs(CRYPTOAPI_BLOB b1, CRYPTOAPI_BLOB b2)
        {
            if (b1.cbData != b2.cbData) return false;
            for (int i = 0; i < b1.cbData; i++)
            {
                if (Marshal.ReadByte(b1.pbData, i) != Marshal.ReadByte(b2.pbData, i)) return false;
            }
            return true;
        }

        /// <summary>
        /// Two nulls are equal and a single null is unequal. With IgnoreLeadingZeros, leading zero
        /// bytes are skipped: {0,0,5,7} against {5,7} gives start1 = 2 and start2 = 0, then two
        /// bytes each, so the arrays are equal. An array with no non-zero byte keeps its start at
        /// 0, so {0,0} against {0} is unequal.
        /// </summary>
        public static bool EqualArrays(byte[] a1, byte[] a2, bool IgnoreLeadingZeros = false)
        {
            if (a1 == null && a2 == null) return true;
            if (a1 == null || a2 == null) return false;
            Int32 start1 = 0, start2 = 0;
            if (IgnoreLeadingZeros)
            {
                for (Int32 i = 0; i < a1.Length; i++)
                {
                    if (a1[i] > 0)
                    {
                        start1 = i;
                        break;
                    }
                }
                for (Int32 i = 0; i < a2.Length; i++)
                {
                    if (a2[i] > 0)
                    {
                        start2 = i;
                        break;
                    }
                }
            }
            // After skipping, the remaining lengths must match before the bytes are compared
            // position by position.
            if (a1.Length - start1 != a2.Length - start2) return false;
            for (Int32 i = 0; i < a1.Length - start1; i++)
            {
                if (a1[start1 + i] != a2[start2 + i]) return false;
            }
            return true;
        }
    }
}
