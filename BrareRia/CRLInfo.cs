using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

//Certificate Revocation List (CRL)

namespace BrareRia
{
	/// <summary>
	/// Causes of certificate revocation. Must be equal to X509RevocationReason.
	/// </summary>
	public enum CRLReason : int
	{
		/// <summary>
		/// Unknown reason.
		/// </summary>
		unknown = -1,
		/// <summary>
		/// No reason given.
		/// </summary>
		unspecified = 0,
		/// <summary>
		/// The certificate owner's private key was revealed.
		/// </summary>
		keyCompromise = 1,
		/// <summary>
		/// The certificate authority's private key was compromised.
		/// </summary>
		cACompromise = 2,
		/// <summary>
		/// The certificate owner is no longer part of the organization that granted the certificate.
		/// </summary>
		affiliationChanged = 3,
		/// <summary>
		/// The certificate has been replaced by a new certificate.
		/// </summary>
		superseded = 4,
		/// <summary>
		/// The certificate is no longer needed for the purpose for which it was issued.
		/// </summary>
		cessationOfOperation = 5,
		/// <summary>
		/// The certificate is suspended.
		/// </summary>
		certificateHold = 6,
		/// <summary>
		/// The certificate has been removed from Certificate Revocation List (<see cref="ICRLInfo"/>)
		/// because it has been taken off hold or to correct a previously specified value.
		/// </summary>
		/// <remarks>
		/// Use only when delta CRLs are being used.
		/// </remarks>
		removeFromCRL = 8,
		/// <summary>
		/// Authorization to use a privilege contained in an attribute certificate has been withdrawn.
		/// </summary>
		privilegeWithdrawn = 9,
		/// <summary>
		/// An authority attribute certificate being used to grant privileges has been compromised.
		/// </summary>
		aACompromise = 10
	}

	/// <summary>
	/// Certificate Revocation List information.
	/// </summary>
	public interface ICRLInfo : IBaseInfo
	{
		/// <summary>
		/// CRL number.
		/// </summary>
		uint Number { get; }
		/// <summary>
		/// CRL issuer name.
		/// </summary>
		string Issuer { get; }
		/// <summary>
		/// Local load time of CRL.
		/// </summary>
		DateTime dtLoadTime { get; }
		/// <summary>
		/// CRL issuer certificate.
		/// </summary>
		X509Certificate2 IssuerCert { get; }

		/// <summary>
		/// Date and time until which the CRL is valid.
		/// </summary>
		DateTime dtNextUpdate { get; }
		/// <summary>
		/// Date and time of CRL issue.
		/// </summary>
		DateTime dtThisUpdate { get; }
		/// <summary>
		/// Date and time of CRL public.
		/// </summary>
		DateTime? dtNextPublish { get; }
		/// <summary>
		/// Revoked certificates by serial number.
		/// </summary>
		Dictionary<string, CertificateRevokeInfo> RevokedSerials { get; }
		/// <summary>
		/// CRL raw data.
		/// </summary>
		byte[] CRLData { get; }

		/// <summary>
		/// Reset CRL state.
		/// </summary>
		void Reset();
	}
}
