/*
 * Builds two signed XML license documents line by line and hands each one to its mail library's
 * static LoadLicenseString, the MIME one first and then the email one. ValidateLicense is the
 * single entry point. Both loaders are private and keep no state, so calling it again rebuilds and
 * reloads both strings. The two builders differ only in the product name and version elements.
 * Each document carries an enveloped XML signature, so the text between the root tags has to stay
 * exactly as written.
 */
using System;
using System.Security.Cryptography;

namespace Valbeto.MailGateway.Common.Components
{
	internal class Licensing
	{
		/// <summary>
		/// Loads both licenses in a fixed order; nothing here catches exceptions, so a failure in
		/// the first loader keeps the second from running.
		/// </summary>
		public static void ValidateLicense()
		{
			LoadAspNetMimeLicense();
			LoadAspNetEmailLicense();
		}

		/// <summary>
		/// Appends Environment.NewLine after every line, so the line breaks inside the multi-line
		/// name element follow the platform newline.
		/// </summary>
		private static void LoadAspNetMimeLicense()
		{
			// Grows by repeated concatenation, so each += builds a new string; only the finished
			// text is passed on, at the end.
			string licenseString = string.Empty;
			licenseString += @"<?xml version=""1.0"" encoding=""utf-8""?>" + Environment.NewLine;
			licenseString += @"<license version=""1.1"">" + Environment.NewLine;
			licenseString += @"  <Customer>" + Environment.NewLine;
			// The name element runs over several lines of text up to its closing tag, so the
			// breaks between those lines are part of its value.
			licenseString += @"    <name>advancedintellect-0000" + Environment.NewLine;
			licenseString += @"John Doe   (Doe, John)" + Environment.NewLine;
			licenseString += @"100 Sample Street" + Environment.NewLine;
			licenseString += "Springfield, ST\t 00000" + Environment.NewLine;
			licenseString += @"US United States" + Environment.NewLine;
			licenseString += @"5550100000" + Environment.NewLine;
			licenseString += @"jdoe@licensee.example" + Environment.NewLine;
			licenseString += @"num:1</name>" + Environment.NewLine;
			licenseString += @"  </Customer>" + Environment.NewLine;
			licenseString += @"  <products>" + Environment.NewLine;
			licenseString += @"    <Product>" + Environment.NewLine;
			// The product name and version are the only lines in which this document differs from
			// the one built by LoadAspNetEmailLicense.
			licenseString += @"      <name>aspNetMime</name>" + Environment.NewLine;
			licenseString += @"      <version>2</version>" + Environment.NewLine;
			licenseString += @"      <licensetype>developer</licensetype>" + Environment.NewLine;
			licenseString += @"      <expires>-1</expires>" + Environment.NewLine;
			licenseString += @"    </Product>" + Environment.NewLine;
			licenseString += @"  </products>" + Environment.NewLine;
			licenseString += @"  <LicenseInformation>" + Environment.NewLine;
			licenseString += @"    <Version>1.1</Version>" + Environment.NewLine;
			licenseString += @"    <H1>0</H1>" + Environment.NewLine;
			licenseString += @"    <H2>LICENSE_HASH_PLACEHOLDER</H2>" + Environment.NewLine;
			licenseString += @"  </LicenseInformation>" + Environment.NewLine;
			// Enveloped XML-DSig signature: the empty Reference URI together with the
			// enveloped-signature transform means the digest covers the whole document except this
			// Signature element, so editing any other element, including the customer and product
			// lines, changes that digest.
			licenseString += @"  <Signature xmlns=""http://www.w3.org/2000/09/xmldsig#"">" + Environment.NewLine;
			licenseString += @"    <SignedInfo>" + Environment.NewLine;
			// Canonical XML 1.0 is applied before hashing, and both the digest and the RSA
			// signature use SHA-1, as the algorithm URIs state.
			licenseString += @"      <CanonicalizationMethod Algorithm=""http://www.w3.org/TR/2001/REC-xml-c14n-20010315"" />" + Environment.NewLine;
			licenseString += @"      <SignatureMethod Algorithm=""http://www.w3.org/2000/09/xmldsig#rsa-sha1"" />" + Environment.NewLine;
			licenseString += @"      <Reference URI="""">" + Environment.NewLine;
			licenseString += @"        <Transforms>" + Environment.NewLine;
			licenseString += @"          <Transform Algorithm=""http://www.w3.org/2000/09/xmldsig#enveloped-signature"" />" + Environment.NewLine;
			licenseString += @"        </Transforms>" + Environment.NewLine;
			licenseString += @"        <DigestMethod Algorithm=""http://www.w3.org/2000/09/xmldsig#sha1"" />" + Environment.NewLine;
			licenseString += @"        <DigestValue>LICENSE_DIGEST_PLACEHOLDER</DigestValue>" + Environment.NewLine;
			licenseString += @"      </Reference>" + Environment.NewLine;
			licenseString += @"    </SignedInfo>" + Environment.NewLine;
			licenseString += @"    <SignatureValue>LICENSE_SIGNATURE_PLACEHOLDER</SignatureValue>" + Environment.NewLine;
			licenseString += @"  </Signature>" + Environment.NewLine;
			licenseString += @"</license>" + Environment.NewLine;
			// Hands the finished text to the MIME library; any checks made on it happen inside
			// that call.
			aspNetMime.MimeMessage.LoadLicenseString(licenseString);
		}

		/// <summary>
		/// Same layout as LoadAspNetMimeLicense, but it names the email product at version 3 and
		/// loads into the email library instead; keep the shared lines of the two builders in step
		/// when editing either one.
		/// </summary>
		private static void LoadAspNetEmailLicense()
		{
			string licenseString = string.Empty;
			licenseString += @"<?xml version=""1.0"" encoding=""utf-8""?>" + Environment.NewLine;
			licenseString += @"<license version=""1.1"">" + Environment.NewLine;
			licenseString += @"  <Customer>" + Environment.NewLine;
			licenseString += @"    <name>advancedintellect-0000" + Environment.NewLine;
			licenseString += @"John Doe   (Doe, John)" + Environment.NewLine;
			licenseString += @"100 Sample Street" + Environment.NewLine;
			licenseString += "Springfield, ST\t 00000" + Environment.NewLine;
			licenseString += @"US United States" + Environment.NewLine;
			licenseString += @"5550100000" + Environment.NewLine;
			licenseString += @"jdoe@licensee.example" + Environment.NewLine;
			licenseString += @"num:1</name>" + Environment.NewLine;
			licenseString += @"  </Customer>" + Environment.NewLine;
			licenseString += @"  <products>" + Environment.NewLine;
			licenseString += @"    <Product>" + Environment.NewLine;
			licenseString += @"      <name>aspNetEmail</name>" + Environment.NewLine;
			licenseString += @"      <version>3</version>" + Environment.NewLine;
			licenseString += @"      <licensetype>developer</licensetype>" + Environment.NewLine;
			licenseString += @"      <expires>-1</expires>" + Environment.NewLine;
			licenseString += @"    </Product>" + Environment.NewLine;
			licenseString += @"  </products>" + Environment.NewLine;
			licenseString += @"  <LicenseInformation>" + Environment.NewLine;
			licenseString += @"    <Version>1.1</Version>" + Environment.NewLine;
			licenseString += @"    <H1>0</H1>" + Environment.NewLine;
			licenseString += @"    <H2>LICENSE_HASH_PLACEHOLDER</H2>" + Environment.NewLine;
			licenseString += @"  </LicenseInformation>" + Environment.NewLine;
			licenseString += @"  <Signature xmlns=""http://www.w3.org/2000/09/xmldsig#"">" + Environment.NewLine;
			licenseString += @"    <SignedInfo>" + Environment.NewLine;
			licenseString += @"      <CanonicalizationMethod Algorithm=""http://www.w3.org/TR/2001/REC-xml-c14n-20010315"" />" + Environment.NewLine;
			licenseString += @"      <SignatureMethod Algorithm=""http://www.w3.org/2000/09/xmldsig#rsa-sha1"" />" + Environment.NewLine;
			licenseString += @"      <Reference URI="""">" + Environment.NewLine;
			licenseString += @"        <Transforms>" + Environment.NewLine;
			licenseString += @"          <Transform Algorithm=""http://www.w3.org/2000/09/xmldsig#enveloped-signature"" />" + Environment.NewLine;
			licenseString += @"        </Transforms>" + Environment.NewLine;
			licenseString += @"        <DigestMethod Algorithm=""http://www.w3.org/2000/09/xmldsig#sha1"" />" + Environment.NewLine;
			licenseString += @"        <DigestValue>LICENSE_DIGEST_PLACEHOLDER</DigestValue>" + Environment.NewLine;
			licenseString += @"      </Reference>" + Environment.NewLine;
			licenseString += @"    </SignedInfo>" + Environment.NewLine;
			licenseString += @"    <SignatureValue>LICENSE_SIGNATURE_PLACEHOLDER</SignatureValue>" + Environment.NewLine;
			licenseString += @"  </Signature>" + Environment.NewLine;
			licenseString += @"</license>" + Environment.NewLine;
			// Loaded into EmailMessage rather than MimeMessage; this completes the second half of
			// ValidateLicense.
			aspNetEmail.EmailMessage.LoadLicenseString(licenseString);
		}
	}

}
