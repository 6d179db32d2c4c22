/*
 * Pairs the label shown on screen with the action run on selection.
 */
namespace OfficeTheGathering.Console.UI;

internal sealed record MenuItem(string Label, Action OnSelect);
