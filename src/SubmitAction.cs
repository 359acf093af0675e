/*
 * Byte-backed submit actions with values 1 and 2, so zero matches neither.
 */
namespace CysaFen {
  public enum SubmitAction : byte {
    ReadOnlyView = 1,
    EmptyTestOrder = 2
  }
}
