/*
 * Part of the JWT class that asks a token server for a masked user ID and reads pipe-delimited
 * access-token responses. FetchDynamicUSERIDFromAuthzServer2 validates the stored session token
 * and builds an encrypted user claim. It packs the claim into a freshly cleared payload and posts
 * it as an encrypted JWT, returning the reply's BODY or an error text. The two response helpers
 * return one field of a DESTINATION-ACCESS-TOKEN string, or "" otherwise.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace JaldaNix {

public partial class JWT
{

	async Task<string> FetchDynamicUSERIDFromAuthzServer2() {
	// The session token is validated with a shared key read from the same token; if the parsing
	// below fails, the token is treated as invalid.
	string sessionpayload = ValidateTokenInternal(sessiontoken,GetUserAuthSharedkeyFromJWT (sessiontoken));
	bool tokeninvalid = false;
	dynamic sessiondata = null;
	string logintoken = "";
	string tokenserver = "";
	string tokenserversharedkey = "";
	string uak = "";
							try {
					sessiondata=  JsonConvert.DeserializeObject(sessionpayload);
					logintoken = GetLoginTokenFromJWT(sessiontoken);
					tokenserver = sessiondata["tokenserver"];
					tokenserversharedkey = sessiondata["tokenserversharedkey"];
					uak = sessiondata["uak"];
								} catch {
									sessiondata = null;
									tokeninvalid = true;
								}
				if (!tokeninvalid) {	
					 // captchacode must hold at least five pipe-separated fields, because fields
					 // 0, 3 and 4 are used.
					 string dataToEncrypt="Authenticated User Claim|"+sessiondata["useremail"]+"|"+captchacode.Split("|")[0]+"|"+secretcode+"|"+captchacode.Split("|")[3]+"|"+captchacode.Split("|")[4]+"|"+codeverifier;
					string encryptedclaim = HEClient.EncryptMessageUsingUAK(tokenserver, dataToEncrypt, uak, tokenserversharedkey);
					if (encryptedclaim !="") {

			// The payload is cleared first so that items from earlier requests do not leak into
			// this token.
			ClearAllPayloadItems();
			AddPayloadItem ("ClientID", clientid);
			AddPayloadItem ("User", sessiondata["useremail"]);
			AddPayloadItem ("EncryptedClaim", encryptedclaim);
			AddPayloadItem ("Request", "fetch-masked-id");
			AddPayloadItem ("ProtectionHash", protectionhash);
			AddPayloadItem ("ClientScope", FetchClientScope());
										
															
							  	string fetchmaskedidrequest="";
								try {
						    	   	fetchmaskedidrequest = CreateEncryptedJWTTokenUsingSharedKeyWithClientId(tokenserver, 2, GetKGTFromJWT(sessiontoken), tokenserversharedkey, clientid, Get512Hash(logintoken));	 
						    	} catch { return "Error!! Problem during Encryption, Contact Support"; }
						      
						      string reply = "";
						      // At most two attempts are made, with a blocking 3-second pause
						      // after an empty reply; if both replies are empty, validation below
						      // fails and "" is returned.
						      for (int retry = 0; reply == "" && retry < 2; retry++) {
						      			 reply = await PerformHttpWebRequest("", tokenserverurl + "/api/fetch-encrypted-userid", fetchmaskedidrequest, "").ConfigureAwait(false);
										if (reply == "")
											Thread.Sleep(3000);
									}
					try {
								
					 		// The reply is validated with the token server's shared key, and any
					 		// failure there also yields "".
					 		sessiondata=  JsonConvert.DeserializeObject(ValidateTokenUsingSharedKey(reply, tokenserversharedkey));
							return sessiondata["BODY"].ToString();
						} catch {
						
							return "";
						}
					
								
				}			
					
					else
					{
					return "Error!! Problem during Encryption, Contact Support";
					}
				}
				else {
					return "Error!! There is a problem with your ZaldaDor Session, Create a new ZaldaDor Session or Contact Support";
				}
	}

	

  	public string FetchDestinationFromTokenRespone(string accesstokenresponse) {
  	try {
  	
  	  	// For "DESTINATION-ACCESS-TOKEN|host|abc" this returns "host"; any other prefix gives "".
  	  	if (accesstokenresponse.StartsWith("DESTINATION-ACCESS-TOKEN|")) {
  	  	return accesstokenresponse.Split("|")[1];
  	  	
  	  	
  	  	}
  	  	else
  	  	return "";
  	  	//DESTINATION-ACCESS-TOKEN|clientaddress|tokenstring
  		} catch {
  			return "";
  		}
  	}
  	
  	public string FetchAccessTokenFromTokenRespone(string accesstokenresponse) {
  	try {
  	
  	  	if (accesstokenresponse.StartsWith("DESTINATION-ACCESS-TOKEN|")) {
  	  	// For the same example this returns "abc"; a missing third field throws and is caught,
  	  	// giving "".
  	  	return accesstokenresponse.Split("|")[2];
  	  	
  	  	
  	  	}
  	  	else
  	  	return "";
  	  	//DESTINATION-ACCESS-TOKEN|clientaddress|tokenstring
  		} catch {
  			return "";
  		}
  	}
  	
  	}

}
