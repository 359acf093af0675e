/*
 * Question kinds numbered 0 to 4, with YesNo first and Text last.
 */
namespace CysaFen {
  public enum QuestionType {
    YesNo,
    Date,
    SingleSelect,
    MultiSelect,
    Text
  }
}
