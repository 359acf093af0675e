/*
 * Kinds of designer control, numbered by default from None as 0 to MultipleListControl as 25, so
 * inserting a member in the middle shifts every later stored number.
 */
namespace CysaFen
{
    public enum DesignerControlType
    {
        None,
        Label,
        TextBox,
        NumericSpinner,
        CheckBox,
        ListBox,
        Listing,
        Lookup,
        DatePicker,
        TimePicker,
        DateTimePicker,
        DateRange,
        ComboBox,
        MoneyBox,
        Image,
        FileViewer,
        GroupBox,
        GetReports,
        MedicationListing,
        EllkaySmartSearch,
        DynamicsInterface,
        DiagnosisCodesListing,
        TestCodesListing,
        POCTestCodesListing,
        ListControl,
        MultipleListControl
    }
}
