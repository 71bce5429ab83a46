/*
 * Google login outcomes with explicit, non-sequential values; Success is 0 and NotSupported is -1.
 */
namespace BrisaTec.Ccg {
public enum LoginWithGoogleResultErrorCode {
  Success = 0,
  CcgInternalError = 12601,
  InternalError = 8,
  SignInCancelled = 12501,
  SignInCurrentlyInProgress = 12502,
  SignInFailed = 12500,
  NetworkError = 7,
  Timeout = 15,
  NotSupported = -1
}
}
