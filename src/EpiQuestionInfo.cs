/*
 * Models one question with its type, choices and the user's answer, and converts answers between
 * text and typed form. SetAnswer builds a fresh EpiQuestionAnswer and fills only the member that
 * matches Type; AnswerString reads that same member back as display text. Type should therefore be
 * set before an answer, since changing it later makes AnswerString read a member that was never
 * filled.
 */
using CORE.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaFen
{
    public class EpiQuestionInfo : BaseRepositoryItem
    {
        public string QuestionText { get; set; }
        public QuestionType Type { get; set; }

        /// <summary>
        /// Yields the enum constant name of Type, or null if Type holds an undefined value.
        /// </summary>
        public string TypeString
        {
            get { return this.Type.EnumToString(); }
        }
        //For single or multiselect drop-down questions
        public List<string> SelectDataSource { get; set; }
        public EpiQuestionAnswer UserAnswer { get; set; }
        public bool IsRequired { get; set; }
        public int Index { get; set; }
        public string StateCode { get; set; }
        /// <summary>
        /// Prefixes the question text with its state code, separated by one space.
        /// </summary>
        public string Display { get { return StateCode + " " + QuestionText; } }

        public string AnswerString
        {
            get
            {
                // No answer yet shows as an empty string, never null.
                if (UserAnswer == null)
                    return "";
                switch (this.Type)
                {
                    case QuestionType.YesNo:
                        // Null when the option was never set, including after a failed parse in
                        // SetAnswer.
                        return UserAnswer.Option?.EnumToString();
                    case QuestionType.Date:
                        // "d" is the short date pattern of the current culture, so the text
                        // differs between locales.
                        if (UserAnswer.Date.HasValue)
                            return UserAnswer.Date.Value.ToString("d");
                        return "";
                    case QuestionType.SingleSelect:
                        return UserAnswer?.Value;
                    case QuestionType.MultiSelect:
                        // A missing Values list shows as an empty string rather than throwing.
                        return string.Join(", ", UserAnswer?.Values ?? new List<string>());
                    case QuestionType.Text:
                        return UserAnswer.Text;
                }
                // Reached for any Type outside the five handled cases.
                return "";
            }
        }

        /// <summary>
        /// Replaces any earlier answer; for YesNo and Date an unparseable string leaves an answer
        /// object with nothing set, and a null string throws for MultiSelect.
        /// </summary>
        public void SetAnswer(string answer)
        {
            UserAnswer = new EpiQuestionAnswer();
            switch (this.Type)
            {
                case QuestionType.YesNo:
                    AnswerOption option;
                    // Enum.TryParse is case-sensitive here and also accepts a numeric string, even
                    // one matching no named option.
                    if (Enum.TryParse(answer, out option))
                    {
                        UserAnswer.Option = option;
                    }
                    break;
                case QuestionType.Date:
                    DateTime date;
                    if (DateTime.TryParse(answer, out date))
                    {
                        UserAnswer.Date = date;
                    }
                    break;
                case QuestionType.SingleSelect:
                    UserAnswer.Value = answer;
                    break;
                case QuestionType.MultiSelect:
                    // Outer spaces are trimmed and ", " becomes ",": "a, b,c" gives ["a", "b",
                    // "c"], while an empty string gives one empty item.
                    string trimmedAnswer = answer.Trim(new []{ ' ' }).Replace(", ", ",");
                    string[] items = trimmedAnswer.Split(new []{ ',' });
                    UserAnswer.Values = new List<string>(items);
                    break;
                case QuestionType.Text:
                    UserAnswer.Text = answer;
                    break;
            }
        }

        /// <summary>
        /// Only SingleSelect and MultiSelect take a list; for any other type the old answer is
        /// still discarded and a blank one left.
        /// </summary>
        public void SetAnswer(IEnumerable<string> answer)
        {
            UserAnswer = new EpiQuestionAnswer();

            switch (this.Type)
            {
                case QuestionType.SingleSelect:
                    // The first item wins and the rest are dropped; an empty list leaves Value
                    // null.
                    if (answer.Any()) UserAnswer.Value = answer.First();
                    break;
                case QuestionType.MultiSelect:
                    UserAnswer.Values = new List<string>(answer);
                    break;
            }
        }

        public EpiQuestionInfo()
        {
            SelectDataSource = new List<string>();
        }
    }

    /// <summary>
    /// Holds one answer in whichever member suits the question type; the others stay unset.
    /// </summary>
    public class EpiQuestionAnswer
    {
        public AnswerOption? Option { get; set; }
        public DateTime? Date { get; set; }
        public string Text { get; set; }
        public List<string> Values { get; set; }
        public string Value { get; set; }
    }
}
