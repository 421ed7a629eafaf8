/*
 * Asks the token authorization server for a consent QR code and splits the server's pipe-delimited
 * consent token into its fields. RetrieveConsentQRCodeFromTokenAuthzServer reads the session JWT
 * held in the sessiontoken field. It encrypts a user claim with the session's uak and fills the
 * payload items. It then posts the encrypted JWT built from those items. Its non-empty result
 * carries the "Consent-QR-Code|" marker that the Fetch...FromConsentToken helpers expect. The five
 * Fetch methods return "" instead of throwing.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Pkcs = System.Security.Cryptography.Pkcs;
using Jose;
using System.Linq;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using ZaldaDorASKClientLibrary.ZaldaDor;
using System.Net.Security;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel.DataAnnotations;

namespace JaldaNix
{
	public partial class JWT
	{
		/// <summary>
		/// Returns the reply's BODY only when it contains the consent marker. An empty encrypted
		/// claim, a reply that fails validation or a body without the marker gives "".
		/// </summary>
		public string RetrieveConsentQRCodeFromTokenAuthzServer(string destination, string scopes)
		{
			string sessionpayload = ValidateTokenUsingSharedKey(sessiontoken, GetUserAuthSharedkeyFromJWT(sessiontoken));
			bool badjson = false;
			dynamic sessiondata = null;
			string logintoken = "";
			string tokenserver = "";
			string tokenserversharedkey = "";
			string uak = "";
			try
			{
				// A malformed session payload or a missing key set badjson, and the method returns ""
				// without contacting the server.
				sessiondata = JsonConvert.DeserializeObject<dynamic>(sessionpayload);
				logintoken = GetLoginTokenFromJWT(sessiontoken);
				tokenserver = sessiondata["tokenserver"];
				tokenserversharedkey = sessiondata["tokenserversharedkey"];
				uak = sessiondata["uak"];
			}
			catch
			{
				sessiondata = null;
				badjson = true;
			}

			if (!badjson)
			{
				// The claim has the form "Authenticated User Claim|<useremail>|<scopes>", so the
				// server receives the email and scopes encrypted as one string.
				string claim = "Authenticated User Claim" + "|" + sessiondata["useremail"] + "|" + scopes;
				string encryptedclaim = HEClient.EncryptMessageUsingUAK(tokenserver, claim, uak, tokenserversharedkey);
				if (encryptedclaim != "")
				{
					// The payload is rebuilt from empty so the request JWT carries just these five
					// items.
					ClearAllPayloadItems();
					AddPayloadItem("ClientID", clientid);
					AddPayloadItem("User", sessiondata["useremail"]);
					AddPayloadItem("EncryptedClaim",encryptedclaim);
					AddPayloadItem("Request","fetch-consent-qrcode");
					AddPayloadItem("Destination", destination);
					string requestjwt = CreateEncryptedJWTTokenUsingSharedKeyWithClientId(tokenserver, 2, GetKGTFromJWT(sessiontoken), tokenserversharedkey, clientid, Get512Hash(logintoken));
					string reply = "";
					// Posts at most twice and waits 3 seconds after each empty reply. Two empty
					// replies leave reply as "", which makes the validation below fail into the
					// catch and return "".
					for (int i = 0; reply == "" && i < 2; i++) {
						// Blocks on the async request, so this method stays synchronous.
						reply = PerformHttpWebRequest("",tokenserverurl + "/api/fetch-client-consent-qrcode", requestjwt, "").ConfigureAwait(false).GetAwaiter().GetResult();
						if (reply == "") {
							Thread.Sleep(3000);
						}
					}
					try {
						dynamic replydata = JsonConvert.DeserializeObject<dynamic>(ValidateTokenUsingSharedKey(reply,tokenserversharedkey));
						// Contains accepts the marker anywhere in BODY, while the Fetch helpers
						// need it at the start.
						if (replydata["BODY"].ToString().Contains("Consent-QR-Code|")) {
							return replydata["BODY"].ToString();
						}
						return "";
					}
					catch {
						return "";
					}
				}
				else
				{
					return "";
				}
			}
			else
				return "";
		}

		/// <summary>
		/// The layout is Consent-QR-Code|qr|response|destination|scopes. For
		/// "Consent-QR-Code|A|B|C|D" this returns A, and the next three return B, C and D. Too few
		/// fields or a null token throws and is caught as "".
		/// </summary>
		public string FetchQRCodeFromConsentToken(string token) {
			try
			{
				if (token.StartsWith("Consent-QR-Code|")) {
					return token.Split("|")[1];
				}
				return "";
			}
			catch
			{
				return "";
			}
		}

		public string FetchResponseCodeFromConsentToken(string token) {
			try
			{
				if (token.StartsWith("Consent-QR-Code|"))
				{
					return token.Split("|")[2];
				}
				return "";
			}
			catch
			{
				return "";
			}
		}

		public string FetchDestinationFromConsentToken(string token) {
			try
			{
				if (token.StartsWith("Consent-QR-Code|"))
				{
					return token.Split("|")[3];
				}
				return "";
			}
			catch
			{
				return "";
			}
		}

		public string FetchApprovedScopesFromConsentToken(string token) {
			try
			{
				if (token.StartsWith("Consent-QR-Code|"))
				{
					return token.Split("|")[4];
				}
				return "";
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Decrypts the token with the shared key and returns its BODY. A failed decryption, bad
		/// JSON or missing BODY gives "".
		/// </summary>
		public string FetchDetailedScopes(string scopestoken, string sharedkey) {
			try
			{
				dynamic obj = JsonConvert.DeserializeObject<dynamic>(HEClient.DecryptMessageUsingSharedKey(scopestoken, sharedkey));
				return obj["BODY"].ToString();
			}
			catch
			{
				return "";
			}
		}
	}
}
