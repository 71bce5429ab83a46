/*
 * External login providers with explicit values; None is 0.
 */
namespace BrisaTec.Ccg {
public enum OAuthProvider {
  None = 0,
  Rhino = 1,
  Google = 2,
  Facebook = 3, // https://developers.facebook.com/docs/games/gaminggroups/login-requirement#standard_login
  Twitch = 4,
}
}
