using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace BrareRia
{
	/// <summary>
	/// Attribute contains O.I.D.
	/// </summary>
	public interface ISignAttribute
	{
		/// <summary>
		/// O.I.D. of attribute.
		/// </summary>
		Oid Oid { get; }
		/// <summary>
		/// Raw data of attribute.
		/// </summary>
		byte[] RawData {get;}
		/// <summary>
		/// Parsed data of attribute (depend of O.I.D.).
		/// </summary>
		Object Data { get; }
	}
	/// <summary>
	/// Attribute of sign info time.
	/// </summary>
	public interface ISignDateAttribute : ISignAttribute
	{
		/// <summary>
		/// Date of signing.
		/// </summary>
		DateTime SignDate { get; }
	}
	/// <summary>
	/// Attribute of sign info timestamp.
	/// </summary>
	public interface ISignTimestampAttribute : ISignAttribute
	{
		/// <summary>
		/// Timestamp.
		/// </summary>
		TimeStampTokenInfo TimeStamp { get; }
	}
	/// <summary>
	/// Attribute of sign info counter sign.
	/// </summary>
	public interface ISignCountersignAttribute : ISignAttribute
	{
		/// <summary>
		/// Counter sign description.
		/// </summary>
		SignInfo signInfo { get; }
	}
	/// <summary>
	/// Attribute of sign info message digest.
	/// </summary>
	public interface ISignMessageDigestAttribute : ISignAttribute
	{
		/// <summary>
		/// Hash algorithm alias.
		/// </summary>
		string HashAlg { get; }
		/// <summary>
		/// Hash value.
		/// </summary>
		string HashValue { get; }
	}
}
