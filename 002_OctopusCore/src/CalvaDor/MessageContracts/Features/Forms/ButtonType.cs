namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// How a submit button is presented: as the affirmative choice, a cancel, or a dangerous or cautioned
/// choice.
/// </summary>
public enum ButtonType
{
    Ok,
    Cancel,
    Proceed,
    Warning,
    Danger
}
