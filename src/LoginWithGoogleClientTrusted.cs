/*
 * Holds a Google sign-in result type and a component whose Authorize and Login answer NotSupported
 * at once, and whose Logout just calls back. HandleCallback turns a JSON reply into a
 * LoginWithGoogleResult. An "Error" entry gives an error result, with an int StatusCode as its
 * code. Otherwise the string "Id" and "IdToken" entries and the "ServerAuthCode" entry form a
 * success result.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class
		LoginWithGoogleResult
	{
		public string GoogleIdToken;
		public string Code;
		public LoginWithGoogleResultErrorCode ErrorCode;
		public string Error;

		/// <summary>
		/// Success maps to a null message; any other code logs a warning and gives "Internal
		/// Error".
		/// </summary>
		public LoginWithGoogleResult(
			LoginWithGoogleResultErrorCode code)
			: this(
				code,
				ErrorCodeToMessage(
					code)
			)
		{
		}

		public LoginWithGoogleResult(
			LoginWithGoogleResultErrorCode code,
			string error)
		{
			ErrorCode =
				code;
			Error =
				error;
		}

		/// <summary>
		/// The success constructor leaves ErrorCode at the enum's default and Error null.
		/// </summary>
		public LoginWithGoogleResult(
			string googleIdToken,
			string code)
		{
			GoogleIdToken =
				googleIdToken;
			Code =
				code;
		}

		static string ErrorCodeToMessage(
			LoginWithGoogleResultErrorCode code)
		{
			switch (
				code)
			{
				case
					LoginWithGoogleResultErrorCode
						.Success: return
						null;
			}

			XDebug.LogWarning(
				"Unhandled error code: {0}",
				code);
			return
				"Internal Error";
		}
	}

	public class LoginWithGoogleClientTrusted : UnityEngine.MonoBehaviour
	{
		const string fullClassName =
			"com.tornezo.mythgardandroid.login.google.GoogleLoginController";
		const string CodeVerifierChars =
			"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
		const int CodeVerifierLength =
			128;

		string OAuthServerClientId =>
			GlobalSingleton
				<ClientController>.Instance
				.GameSettings
				.LoginWithGoogleServerClientOAuthId;
		string OAuthGameClientId =>
			null;

		public void Authorize(
			Action<LoginWithGoogleResult>
				callback) =>
			LoginInternal(
				"Authorize",
				callback);

		public void Login(
			Action<LoginWithGoogleResult>
				callback) =>
			LoginInternal(
				"Login",
				callback);

		public void Logout(
			Action callback)
		{
			if (
				callback !=
				null)
				callback();
		}

		void LoginInternal(
			string javaMethodName,
			Action<LoginWithGoogleResult>
				callback)
		{
			if (
				callback !=
				null)
				callback(
					new
						LoginWithGoogleResult(
						LoginWithGoogleResultErrorCode
							.NotSupported));
		}

		/// <summary>
		/// A parse failure, a missing or mistyped Id or IdToken, and an Error entry all end as one
		/// result passed to the callback.
		/// </summary>
		void HandleCallback(
			string jsonResultStr,
			Action<LoginWithGoogleResult>
				callback)
		{
			XDebug.Log(
				"LoginWithGoogleCallback: {0}",
				jsonResultStr);
			LoginWithGoogleResult result;
			string error;
			Dictionary<string, object> dict;
			if (Json
				.Parse(
					jsonResultStr,
					out
					dict,
					out
					error))
			{
				if (dict
					.TryGetValue(
						"Error",
						out
						object
							uncastResult))
				{
					string
						error1 =
							uncastResult
								.ToString(
								);
					LoginWithGoogleResultErrorCode
						code =
							LoginWithGoogleResultErrorCode
								.CcgInternalError;
					// StatusCode becomes the code only when it is stored as a boxed int; any other
					// value leaves CcgInternalError.
					if (dict
						.TryGetValue(
							"StatusCode",
							out
							object
								statusCode) &&
						statusCode
							is
							int)
						code =
							(LoginWithGoogleResultErrorCode
								)
							statusCode;
					result =
						new
							LoginWithGoogleResult(
							code,
							error1);
				}
				else
				{
					result =
						GetValueOrErrorResult
							<string>(
								dict,
								"Id",
								out
								string
									id);
					if (
						result ==
						null)
					{
						result =
							GetValueOrErrorResult
								<string>(
									dict,
									"IdToken",
									out
									string
										googleIdToken);
						if (
							result ==
							null)
						{
							// The error result from this lookup is discarded, so serverAuthCode is
							// null when the key is missing or not a string.
							GetValueOrErrorResult
								<string>(
									dict,
									"ServerAuthCode",
									out
									string
										serverAuthCode);
							result =
								new
									LoginWithGoogleResult(
									googleIdToken,
									serverAuthCode);
						}
					}
				}
			}
			else
			{
				string
					error2 =
						$"Failed to parse json result: {error}";
				XDebug.LogWarning(
					error2);
				result =
					new
						LoginWithGoogleResult(
						LoginWithGoogleResultErrorCode
							.CcgInternalError,
						error2);
			}

			if (
				callback !=
				null)
				callback(
					result);
		}

		/// <summary>
		/// Returns null on success, with value set. Otherwise it returns an error result and value
		/// keeps default(T). For example, asking for string when the stored value is 5 gives
		/// "Failed to convert key: Id value: 5 type: System.Int32 to System.String". A stored null
		/// also fails, with an empty type.
		/// </summary>
		static LoginWithGoogleResult
			GetValueOrErrorResult<T>(
			IDictionary<string,
				object> dict,
			string key,
			out T value)
		{
			value =
				default(
					T);
			if (dict
				.TryGetValue(
					key,
					out
					object
						uncastResult))
			{
				if (uncastResult
					is
					T)
				{
					value =
						(
						T)
						uncastResult;
					return
						null;
				}

				Type
					type =
						null;
				if (uncastResult !=
				    null)
					type =
						uncastResult
							.GetType(
							);
				return
					new
						LoginWithGoogleResult(
						LoginWithGoogleResultErrorCode
							.CcgInternalError,
						$"Failed to convert key: {key} value: {uncastResult} type: {type} to {typeof(T)}");
			}

			return
				new
					LoginWithGoogleResult(
					LoginWithGoogleResultErrorCode
						.CcgInternalError,
					$"Failed to find key: {key}");
		}
	}
}
