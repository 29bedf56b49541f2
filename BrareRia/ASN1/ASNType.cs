/*
 * Tag bytes for ASN.1 elements; parsers compare the tag read from a stream with these values cast
 * to byte.
 */
namespace ASN1
{
	internal enum ASNType : byte
	{
		Base				= 0x00,
		Boolean				= 0x01,
		Integer				= 0x02,
		BitString			= 0x03,
		OctetString			= 0x04,
		NULL				= 0x05,
		ObjectIdentifier	= 0x06,
		UTF8String			= 0x0C,
		NumericString		= 0x12,
		PrintableString		= 0x13,
		IA5String			= 0x16,
		UTCTime				= 0x17,
		GeneralizedTime		= 0x18,
		BMPString			= 0x1E,

		/// <summary>
		/// Sequence and Set carry the constructed bit 0x20, so their tags are 0x30 and 0x31.
		/// </summary>
		Sequence			= 0x30,
		Set					= 0x31
	}

}
