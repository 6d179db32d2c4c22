namespace OfficeTheGathering.Console.UI;

/// <summary>
/// Describes an editable field of a <typeparamref name="T"/> object, as presented
/// in the create/edit form.
/// </summary>
/// <param name="Label">Label shown next to the field editor.</param>
/// <param name="GetText">Reads the current value of the field as text.</param>
/// <param name="SetFromText">Applies the text entered by the user.</param>
/// <param name="Choices">When set, the field is rendered as a selection between these labels
/// instead of a free text field.</param>
internal sealed record FieldEditor<T>(
    string Label,
    Func<T, string> GetText,
    Action<T, string> SetFromText,
    IReadOnlyList<string>? Choices = null);
