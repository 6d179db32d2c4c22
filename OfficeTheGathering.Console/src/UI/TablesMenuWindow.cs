/*
 * Runs a console submenu where the user picks one of three server-backed tables, and opens a
 * generic table editor for it. Run redraws the menu in a loop and hands off to one of three Show
 * methods. Each Show method gives TableManagementWindow the same kind of description: an id and a
 * display-name selector, read-only grid columns, editable fields as string getter/setter pairs,
 * and the client's four CRUD calls. Fields carry every value as text, so numbers go through
 * ToString and int.Parse, and dates go through one fixed format.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using OfficeTheGathering.Client;
using Terminal.Gui.App;

namespace OfficeTheGathering.Console.UI;

/// <summary>Submenù "Gestione tabelle" per CRUD su message-types, perk-types, settings.</summary>
internal static class TablesMenuWindow
{
    /// <summary>
    /// Returns only when the user goes back or the menu gives no selection; the same clients and
    /// cancellation token are passed unchanged to every table screen opened from here.
    /// </summary>
    public static void Run(IApplication app, MessageTypesClient messageTypesClient, PerkTypesClient perkTypesClient, SettingsClient settingsClient, CancellationToken cancellationToken)
    {
        while (true)
        {
            // The items are rebuilt on each pass, and their lambdas capture the clients and the
            // token that were passed to Run.
            List<MenuItem> items =
            [
                new("Message Types", () => ShowMessageTypes(app, messageTypesClient, cancellationToken)),
                new("Perk Types", () => ShowPerkTypes(app, perkTypesClient, cancellationToken)),
                new("Impostazioni", () => ShowSettings(app, settingsClient, cancellationToken)),
                new("Indietro", () => { }),
            ];

            MenuItem? selected = MenuScreen.Show(app, items, breadcrumb: "Office The Gathering > Gestione tabelle");

            // The back entry's action does nothing, so leaving the menu depends on this string
            // matching the label in the list exactly.
            if (selected == null || selected.Label == "Indietro") return;

            // This runs the chosen Show method directly; once it returns, the loop shows the menu
            // again.
            selected.OnSelect();
        }
    }

    /// <summary>
    /// Column values are returned as they are, while fields move through text. Getters format with
    /// ToString and setters use int.Parse, which throws on empty or non-integer input. Nome is the
    /// only free-text field.
    /// </summary>
    private static void ShowMessageTypes(IApplication app, MessageTypesClient client, CancellationToken cancellationToken) =>
        TableManagementWindow<MessageType>.Show(
            app,
            title: "Message Types",
            id: o => o.Id,
            displayName: o => o.DisplayName,
            columns:
            [
                ("Nome", o => o.DisplayName),
                ("Esperienza", o => o.Experience),
                ("Noia", o => o.Boredom),
                ("Rottura", o => o.Aggravation),
                ("Tiro salvezza", o => o.SavingThrow),
                ("Energia", o => o.Stamina),
                ("Quantità", o => o.Quantity),
            ],
            fields:
            [
                new FieldEditor<MessageType>("Nome", o => o.DisplayName, (o, v) => o.DisplayName = v),
                new FieldEditor<MessageType>("Esperienza", o => o.Experience.ToString(), (o, v) => o.Experience = int.Parse(v)),
                new FieldEditor<MessageType>("Noia", o => o.Boredom.ToString(), (o, v) => o.Boredom = int.Parse(v)),
                new FieldEditor<MessageType>("Rottura", o => o.Aggravation.ToString(), (o, v) => o.Aggravation = int.Parse(v)),
                new FieldEditor<MessageType>("Tiro salvezza", o => o.SavingThrow.ToString(), (o, v) => o.SavingThrow = int.Parse(v)),
                new FieldEditor<MessageType>("Energia", o => o.Stamina.ToString(), (o, v) => o.Stamina = int.Parse(v)),
                new FieldEditor<MessageType>("Quantità", o => o.Quantity.ToString(), (o, v) => o.Quantity = int.Parse(v)),
            ],
            operations: new CrudOperations<MessageType>(client.GetAllAsync, client.CreateAsync, client.UpdateAsync, client.DeleteAsync),
            cancellationToken: cancellationToken);

    /// <summary>
    /// A label's position is the stored ActionOnQueue code, so 0 means Nessuna and 2 means Copia a
    /// caso. Reordering or inserting labels changes what saved perk types mean, and codes must stay
    /// between 0 and 4 to be shown.
    /// </summary>
    private static readonly string[] ActionOnQueueLabels = ["Nessuna", "Inoltra a caso", "Copia a caso", "Scambia a caso", "Copia a tutti"];

    /// <summary>
    /// Effetti is shown but never edited, and Descrizione is edited but never shown. The action
    /// field turns the code into a label for display and back into a code with Array.IndexOf on
    /// save, so choosing Scambia a caso stores 3.
    /// </summary>
    private static void ShowPerkTypes(IApplication app, PerkTypesClient client, CancellationToken cancellationToken) =>
        TableManagementWindow<PerkType>.Show(
            app,
            title: "Perk Types",
            id: o => o.Id,
            displayName: o => o.DisplayName,
            columns:
            [
                ("Nome", o => o.DisplayName),
                ("Costo", o => o.Cost),
                ("Quantità", o => o.Quantity),
                ("Azione coda", o => ActionOnQueueLabels[o.ActionOnQueue]),
                ("Ritardo", o => o.DelayOnQueue),
                ("Moltiplicatore", o => o.EffectsMultiplier),
                ("Successo %", o => o.SuccessChance),
                ("Effetti", o => o.EffectsSummary),
            ],
            fields:
            [
                new FieldEditor<PerkType>("Nome", o => o.DisplayName, (o, v) => o.DisplayName = v),
                new FieldEditor<PerkType>("Descrizione", o => o.Description, (o, v) => o.Description = v),
                new FieldEditor<PerkType>("Costo", o => o.Cost.ToString(), (o, v) => o.Cost = int.Parse(v)),
                new FieldEditor<PerkType>("Quantità", o => o.Quantity.ToString(), (o, v) => o.Quantity = int.Parse(v)),
                new FieldEditor<PerkType>("Azione sulla coda", o => ActionOnQueueLabels[o.ActionOnQueue], (o, v) => o.ActionOnQueue = Array.IndexOf(ActionOnQueueLabels, v), Choices: ActionOnQueueLabels),
                new FieldEditor<PerkType>("Ritardo (turni)", o => o.DelayOnQueue.ToString(), (o, v) => o.DelayOnQueue = int.Parse(v)),
                new FieldEditor<PerkType>("Moltiplicatore effetti", o => o.EffectsMultiplier.ToString(), (o, v) => o.EffectsMultiplier = int.Parse(v)),
                new FieldEditor<PerkType>("Probabilità di successo (%)", o => o.SuccessChance.ToString(), (o, v) => o.SuccessChance = int.Parse(v)),
            ],
            operations: new CrudOperations<PerkType>(client.GetAllAsync, client.CreateAsync, client.UpdateAsync, client.DeleteAsync),
            cancellationToken: cancellationToken);

    /// <summary>
    /// The grid column and the editor field share this format, so the text placed in the field is
    /// the same text that DateTimeOffset.Parse later reads back. It keeps minutes but not seconds.
    /// </summary>
    private const string ExpirationFormat = "yyyy-MM-dd HH:mm";

    /// <summary>
    /// A setting with no expiration shows an empty cell. Clearing the field, or leaving only
    /// whitespace, sets Expiration back to null. Parsing uses the invariant culture, so the shown
    /// format reads the same on any machine locale. When the text has no offset,
    /// DateTimeOffset.Parse applies the local one, so the expiration is shown in local time: an
    /// unchanged text keeps the stored instant whatever offset it was saved with.
    /// </summary>
    private static void ShowSettings(IApplication app, SettingsClient client, CancellationToken cancellationToken) =>
        TableManagementWindow<Setting>.Show(
            app,
            title: "Impostazioni",
            id: o => o.Id,
            displayName: o => o.Key,
            columns:
            [
                ("Chiave", o => o.Key),
                ("Valore", o => o.StoredValue ?? string.Empty),
                ("Scadenza", o => o.Expiration?.ToLocalTime().ToString(ExpirationFormat) ?? string.Empty),
            ],
            fields:
            [
                new FieldEditor<Setting>("Chiave", o => o.Key, (o, v) => o.Key = v),
                new FieldEditor<Setting>("Valore", o => o.StoredValue, (o, v) => o.StoredValue = v),
                new FieldEditor<Setting>("Scadenza (yyyy-MM-dd HH:mm, vuoto = nessuna)", o => o.Expiration?.ToLocalTime().ToString(ExpirationFormat) ?? string.Empty, (o, v) => o.Expiration = string.IsNullOrWhiteSpace(v) ? null : DateTimeOffset.Parse(v, CultureInfo.InvariantCulture)),
            ],
            operations: new CrudOperations<Setting>(client.GetAllAsync, client.CreateAsync, client.UpdateAsync, client.DeleteAsync),
            cancellationToken: cancellationToken);
}
