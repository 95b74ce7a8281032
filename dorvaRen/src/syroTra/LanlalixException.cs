/*
 * Wraps one numeric status code from the EReason table in an exception and turns codes into
 * readable text. Zero means success and failures are negative, grouped into numeric bands by area.
 * StatusDesc hands codes in the ISO band to Iso7816Exception and names every other code itself.
 */
using System;

namespace syroTra
{
	public class LanlalixException : Exception
	{
		/// <summary>
		/// Any int can be cast to this enum, named or not, so code that builds a reason from a raw
		/// number may carry a value with no member.
		/// </summary>
		public enum EReason
		{
			OK = 0,
			InvData = -5,
			NotImplemented = -6,
			Timeout = -7,
			InvalidSid = -10,
			UnknownCmd = -11,
			AccessDeniedByUser = -12,
			InvAuthData = -13,
			InvPkiChallenge = -14,
			InvPkiSignature = -15,
			InvPkiNoPemFile = -16,
			InvPkiNoActiveChallenge = -17,
			UnknownProvider = -18,
			NoCard = -19,
			NoReader = -20,
			CtapiInUseByOtherSession = -21,
			CardLocked = -22,
			ProviderNotLicensed = -23,
			ReaderNotLicensed = -24,
			FeatureNotLicensed = -25,
			InvLicenseData = -26,
			LicenseExpired = -27,
			PcScInvFunctionRet = -28,
			InvHttpsServerCert = -29,
			HHDInvApdu = -30,
			HHDUserCancel = -31,
			HHDCardNotSuopprted = -32,
			HHDCardError = -33,
			HHDCardPinError = -34,
			HHDReaderNotSupported = -35,
			HHDUnknownRsp = -36,
			HHDNoCard = -38,
			HHDCardLocked = -39, 
			TidNotValid = -50,
			TidNoActiveStations = -51,
			TidNoActiveConsole = -52,
			LicFastUserSwitching = -60, 
			LicRemoteSession = -61,
			TimeCardSelectAID = -71,
			TimeCardGetUID = -72,
			TimeCardAuthenticate = -73,
			TimeCardReadCardID = -74,
			TimeCardCardLocked = -75,
			TimeCardChangeKey = -76,
			TimeCardCreateApp = -77,
			TimeCardWrongCard = -78,
			TimeCardWriteFile1 = -79,
			TimeCardWriteFile2 = -80,
			TimeCardWriteFile3 = -81,
			TimeCardDeleteApp = -82,
			TimeCardSelectPiccAID = -83,
			TimeCardFormatPicc = -84,
			PeIdSelect1 = -91,
			PeIdSelect2 = -92,
			PeIdSelect3 = -93,
			PeIdSelect4 = -94,
			PeIdSelect5 = -95,
			PeIdSelect6 = -96,
			PeIdSelect7 = -97,
			PeIdSelect8 = -98,
			PeIdSelect9 = -99,
			PeIdReadMRZFile = -100,
			PeIdReadImageFile = -101,
			PeIdEstablishPage0 = -102,
			PeIdEstablishPage1 = -103,
			PeIdSelect10 = -110,
			PeIdSelect11 = -111,
			PeIdSelect12 = -112,
			PeIdVerifyPin = -120,
			PeIdModifyPin = -121,
			PeIdSignSelect0 = -130,
			PeIdSignSelect1 = -131,
			PeIdSignSelect2 = -132,
			PeIdSignSelect3 = -133,
			PeIdSignSelect4 = -134,
			PeIdSignSelect5 = -135,
			PeIdSignManageSecruityEnv1 = -136,
			PeIdSignManageSecruityEnv2 = -137,
			PeIdSignExec = -138,
			PeIdSignVerifyPin = -139,
			PeIdSignInKeyType = -140,
			PeIdSignInvalidEFdir = -141,
			PeIdSignNoRootCert = -142,
			PeIdCardRemoved = -150,		
			PeidWrongSigningOptions = -160,
			PeIdInvDataLen = -161,
			PeIdNotInit = -162,
			EmvNoEmvCard = -200,
			EmvMainTag = -201,
			EmvInvTagLen = -202,
			EmvTagAfl = -203,
			EmvRspSelectAID = -204,
			EmvNoTag6F = -205,
			EmvRspReadFile = -206,
			EmvNoTag70 = -207,
			EmvRspGPO = -208,
			EmvNoTag77 = -209,
			QuarelorCardIDIncorrect = -300, 
			QuarelorInvID = -301, 
			QuarelorCardReadCard = -302, 
			QuarelorSamError = -303, 
			QuarelorCardError = -304, 
			QuarelorLenError = -305, 
			/// <summary>
			/// These two bound a band rather than naming single errors: StatusDesc needs Start as
			/// the upper end (-500) and Stop as the lower end (-599).
			/// </summary>
			IsoExceptionStart = -500,
			IsoExceptionStop = -599,
			Exception = -1000,
			InvStatus = -1001,
			Unknown = -1
		}

		private EReason _reason;

		/// <summary>
		/// No message reaches the base Exception, so the status travels only in Reason.
		/// </summary>
		public LanlalixException(EReason reason)
		{
			_reason = reason;
		}

		public EReason Reason
		{
			get { return _reason; }
			// The setter lets a handler change the code after construction.
			set { _reason = value; }
		}

		public static string StatusDesc(EReason reason)
		{
			string retVal = "Unknown Error";
			// Enum comparisons use the underlying numbers: a code is in the ISO band when -599 <=
			// code <= -500.
			if ((reason <= EReason.IsoExceptionStart) && (reason >= EReason.IsoExceptionStop))
			{
				// Example: -512 minus -500 gives -12, which is cast to the ISO enum and described
				// by that class.
				retVal = BRABENIA.Iso7816Exception.StatusDesc((BRABENIA.Iso7816Exception.EReason)((int)reason-(int)EReason.IsoExceptionStart));
			}
			else
			{
				// ToString gives the member name, for example "NoCard" for -19; an undefined
				// number such as -3 comes out as "-3".
				retVal = String.Format("{0}", reason.ToString());
			}
			return retVal;
		}
	}
}
