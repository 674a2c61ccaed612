/*
 * Holds a single string payload in a small value type.
 */
namespace QuaviBex
{
  public struct JwtItem
  {
    public string payload;
  }
}
