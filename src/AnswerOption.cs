/*
 * A yes/no answer where No is 0, and so the default.
 */
namespace CysaFen
{
    public enum AnswerOption
    {
        No, Yes
    }
}
