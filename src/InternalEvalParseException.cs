using System;
namespace BrisaTec.Ccg {

    /// <summary>
    /// 実行時の内部的なエラーを表す例外です。
    /// </summary>
    public class InternalEvalParseException : EvalParserException {
        /// <summary>
        /// このインスタンスを初期化します。
        /// </summary>
        public InternalEvalParseException(string message) : base(message) { }
        /// <summary>
        /// このインスタンスを初期化します。
        /// </summary>
        public InternalEvalParseException(string message, Exception innerException) : base(message, innerException) { }
    }
}
