/*
 * A lexed token: its type, its text, and its position as an offset into the whole text, a line,
 * and an offset within that line.
 */
namespace BrisaTec.Ccg {
public struct Token {
  public TokenType TokenType;
  public string Text;
  public int OffsetInText;
  public int Line;
  public int OffsetInLine;
}
}
