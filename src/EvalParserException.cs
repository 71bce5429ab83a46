/*
 * Defines the base exception for parser errors, passing its message and any inner exception to
 * System.Exception.
 */
namespace BrisaTec.Ccg {
    /// <summary>
    /// パーサー実行時の例外のベースクラスが定義されています。
    /// </summary>
    public class EvalParserException : System.Exception {
        protected EvalParserException() {
        }
        public EvalParserException(string message) : base(message) {
        }
        /// <summary>
        /// Protected, so only derived exceptions can wrap an inner exception.
        /// </summary>
        protected EvalParserException(string message, System.Exception innerException) : base(message, innerException) {
        }
    }
}
