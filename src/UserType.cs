/*
 * Byte-backed user kinds: Internal 1, External 2, EpiUser 3; zero matches none.
 */
namespace CysaFen {
  public enum UserType : byte {
    Internal = 1,
    External,
    EpiUser
  }
}
