/*
 * Generic screen for browsing and editing one resource table. Show builds an instance and Run
 * loops: each pass blocks on GetAll, builds a fresh window with the table, an error label and four
 * buttons, and runs it until a button or Esc calls RequestStop. The chosen action then opens the
 * form or the delete confirmation, and the loop reloads the rows. Load and delete failures travel
 * to the next pass through a local error string. Form failures stay inside the dialog. Every async
 * operation is awaited synchronously with GetAwaiter().GetResult(), so the UI waits on each call.
 */
using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace OfficeTheGathering.Console.UI;

/// <summary>
/// Generic screen that lists the rows of a resource table and provides create, edit
/// and delete operations.
/// </summary>
internal sealed class TableManagementWindow<T> where T : class, new()
{
    /// <summary>
    /// Records which button closed the list window; it stays None when the window is closed with
    /// Esc.
    /// </summary>
    private enum ScreenAction
    {
        None,
        New,
        Edit,
        Delete,
        Back,
    }

    private readonly string _title;
    /// <summary>
    /// Returns the row key used for Update and Delete; an empty value makes ShowForm treat the item
    /// as new.
    /// </summary>
    private readonly Func<T, string> _id;
    private readonly Func<T, string> _displayName;
    /// <summary>
    /// Headers become dictionary keys in Run, so two columns with the same header make ToDictionary
    /// throw.
    /// </summary>
    private readonly IReadOnlyList<(string Header, Func<T, object?> Cell)> _columns;
    private readonly IReadOnlyList<FieldEditor<T>> _fields;
    private readonly CrudOperations<T> _operations;

    private readonly IApplication _app;
    private readonly CancellationToken _cancellationToken;

    private TableManagementWindow(
        IApplication app,
        string title,
        Func<T, string> id,
        Func<T, string> displayName,
        IReadOnlyList<(string Header, Func<T, object?> Cell)> columns,
        IReadOnlyList<FieldEditor<T>> fields,
        CrudOperations<T> operations,
        CancellationToken cancellationToken)
    {
        _app = app;
        _title = title;
        _id = id;
        _displayName = displayName;
        _columns = columns;
        _fields = fields;
        _operations = operations;
        _cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Shows the management window: lists the rows returned by
    /// <paramref name="operations"/>.GetAll, passes the chosen action to the operations
    /// to create, edit (update) or delete, then reloads.
    /// </summary>
    public static void Show(
        IApplication app,
        string title,
        Func<T, string> id,
        Func<T, string> displayName,
        IReadOnlyList<(string Header, Func<T, object?> Cell)> columns,
        IReadOnlyList<FieldEditor<T>> fields,
        CrudOperations<T> operations,
        CancellationToken cancellationToken)
    {
        // Blocks until the user picks the back button, since Run only returns then.
        var window = new TableManagementWindow<T>(app, title, id, displayName, columns, fields, operations, cancellationToken);
        window.Run();
    }

    /// <summary>
    /// Loop that loads the rows, renders the table and runs the chosen action until the user goes back.
    /// </summary>
    private void Run()
    {
        // Carries a message from one pass to the next; the action switch resets it each pass, and
        // a load failure sets it again.
        string? error = null;
        while (true)
        {
            List<T> items;
            try
            {
                // If loading fails, the table is shown empty and the exception message appears in
                // the info label.
                items = _operations.GetAll(_cancellationToken).GetAwaiter().GetResult().ToList();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                items = new List<T>();
            }

            // A new window is built every pass because the previous one is disposed once its run
            // ends.
            var window = ScreenChrome.CreateFunctionalWindow($"Office The Gathering > Gestione tabelle > {_title}", out var container);

            // Null cell values are turned into empty strings before the table source sees them.
            var source = new EnumerableTableSource<T>(items, _columns.ToDictionary(c => c.Header, c => (Func<T, object?>)(item => c.Cell(item) ?? string.Empty)));
            var table = new TableView(source)
            {
                X = 0,
                Y = 0,
                Width = Dim.Fill(),
                Height = Dim.Fill(2),
                FullRowSelect = true,
            };
            table.Style.AlwaysShowHeaders = true;
            table.Style.ShowHorizontalBottomLine = true;
            container.Add(table);

            var info = new Label { X = 0, Y = Pos.Bottom(table), Width = Dim.Fill(), Text = error is null ? string.Empty : $"Errore: {error}" };
            container.Add(info);

            // Add controls for CRUD operations
            var btnNew = new Button { Text = "Nuovo", X = Pos.Align(Alignment.End, AlignmentModes.AddSpaceBetweenItems), Y = Pos.Bottom(info) + 1 };
            // All four buttons share the same end alignment and Y, so they are laid out in one row
            // on the right.
            var btnEdit = new Button { Text = "Modifica", X = Pos.Align(Alignment.End, AlignmentModes.AddSpaceBetweenItems), Y = Pos.Bottom(info) + 1 };
            var btnDelete = new Button { Text = "Elimina", X = Pos.Align(Alignment.End, AlignmentModes.AddSpaceBetweenItems), Y = Pos.Bottom(info) + 1 };
            var btnBack = new Button { Text = "< Indietro", X = Pos.Align(Alignment.End, AlignmentModes.AddSpaceBetweenItems), Y = Pos.Bottom(info) + 1 };

            // Captured by the button handlers, which set it before stopping the run so it can be
            // read after _app.Run returns.
            var action = ScreenAction.None;
            btnNew.Accepting += (_, _) => { action = ScreenAction.New; _app.RequestStop(); };
            btnEdit.Accepting += (_, _) => { action = ScreenAction.Edit; _app.RequestStop(); };
            btnDelete.Accepting += (_, _) => { action = ScreenAction.Delete; _app.RequestStop(); };
            btnBack.Accepting += (_, _) => { action = ScreenAction.Back; _app.RequestStop(); };

            container.Add(btnNew, btnEdit, btnDelete, btnBack);
            // Esc stops the window without setting an action, so the loop simply reloads with the
            // error cleared.
            window.KeyDown += HandleEscapeKey;

            // rendering...
            _app.Run(window);
            window.Dispose();

            if (action == ScreenAction.Back)
            {
                return;
            }

            // The selected row index, or -1 when the table has no value.
            var selected = table.Value?.SelectedCell.Y ?? -1;
            // Guards the index: with 3 rows a selection of 3 or -1 gives null, so Edit and Delete
            // then do nothing.
            var item = selected >= 0 && selected < items.Count ? items[selected] : null;

            // New always opens a form on a fresh T; Edit and Delete need a selected row. Only a
            // failed delete yields a message, because ShowForm returns null.
            error = action switch
            {
                ScreenAction.New => ShowForm(new T()),
                ScreenAction.Edit when item is not null => ShowForm(item),
                ScreenAction.Delete when item is not null => ConfirmAndDelete(item),
                _ => null,
            };
        }
    }

    /// <summary>
    /// Shows a create (when the id is empty) or edit form. Errors are shown inside the form;
    /// returns null.
    /// </summary>
    private string? ShowForm(T item)
    {
        // Create versus update is decided only by whether the item's id is null or empty.
        var isNew = string.IsNullOrEmpty(_id(item));

        var dialog = new Dialog
        {
            Title = isNew ? $"Nuovo — {_title}" : $"Modifica — {_title}",
            Width = Dim.Auto(DimAutoStyle.Auto, minimumContentDim: Dim.Percent(40, DimPercentMode.Position), maximumContentDim: Dim.Percent(100, DimPercentMode.Position)),
            Height = Dim.Auto(DimAutoStyle.Auto, minimumContentDim: Dim.Percent(40, DimPercentMode.Position), maximumContentDim: Dim.Percent(100, DimPercentMode.Position)),
            ShadowStyle = ShadowStyles.None,
            ButtonAlignment = Alignment.End,
        };

        // Keeps each field paired with its widget so the OK handler can read the values back.
        var editors = new List<(FieldEditor<T> Field, View Editor)>();
        // Each label is placed one row below the previous editor, so the fields stack vertically.
        View? last = null;
        foreach (var field in _fields)
        {
            var label = new Label
            {
                X = 1,
                Y = last is null ? 1 : Pos.Bottom(last) + 1,
                Text = field.Label,
            };
            dialog.Add(label);

            View editor;
            if (field.Choices is not null)
            {
                var options = new OptionSelector
                {
                    X = 1,
                    Y = Pos.Bottom(label),
                    Labels = [.. field.Choices],
                };
                // Finds the current value among the choices. Both 0 and -1 (not found) leave the
                // selector at its default.
                var currentIndex = field.Choices.ToList().IndexOf(field.GetText(item));
                if (currentIndex > 0)
                {
                    options.Value = currentIndex;
                }

                editor = options;
            }
            else
            {
                editor = new TextField
                {
                    X = 1,
                    Y = Pos.Bottom(label),
                    Width = Dim.Fill(2),
                    Text = field.GetText(item) ?? string.Empty,
                };
            }

            dialog.Add(editor);
            editors.Add((field, editor));
            last = editor;
        }

        var errorLabel = new Label { X = 1, Y = Pos.Bottom(last!) + 1, Width = Dim.Fill(2), Text = string.Empty };
        dialog.Add(errorLabel);

        var okButton = new Button { Text = "OK", IsDefault = true };
        okButton.Accepting += (_, e) =>
        {
            // Handled keeps the dialog from closing itself on any button; only RequestStop below
            // closes it, so an invalid value or a failed save leaves it open.
            e.Handled = true;
            // Fields are written straight into item in order. On the first failure the loop stops,
            // but earlier fields stay applied to the object.
            foreach (var (field, editor) in editors)
            {
                string? text = editor switch
                    {
                        TextField textBox => textBox.Text,
                        OptionSelector options => field.Choices![options.Value ?? 0],
                        _ => null,
                    };

                try
                {
                    field.SetFromText(item, text ?? string.Empty);
                }
                catch (Exception lastError)
                {
                    errorLabel.Text = $"Valore non valido per '{field.Label}': {lastError.Message}";
                    return;
                }
            }

            try
            {
                // Update uses the id read after the fields were applied, so an edited id field
                // changes the key sent. The returned object is discarded.
                if (isNew) _operations.Create(item, _cancellationToken).GetAwaiter().GetResult();
                else       _operations.Update(_id(item), item, _cancellationToken).GetAwaiter().GetResult();

                // Reached only when the save succeeds; any failure leaves the dialog open with the
                // message.
                _app.RequestStop();
            }
            catch (Exception lastError)
            {
                errorLabel.Text = $"Errore: {lastError.Message}";
            }
        };

        var cancelButton = new Button { Text = "Annulla" };
        cancelButton.Accepting += (_, _) => _app.RequestStop();

        dialog.AddButton(okButton);
        dialog.AddButton(cancelButton);
        // AddButton makes the last button added (Annulla) the default, and a Dialog closes on an
        // Enter that a field leaves unhandled: OK stays the default and takes the fields' Enter.
        cancelButton.IsDefault = false;
        okButton.IsDefault = true;
        // Enter inside any editor is routed to OK instead of letting the dialog close on its own.
        foreach (var (_, editor) in editors)
            editor.Accepting += (_, e) => { e.Handled = true; okButton.InvokeCommand(Command.Accept); };

        // rendering...
        _app.Run(dialog);
        dialog.Dispose();

        // Callers get no message from the form; the list loop reloads after it closes either way.
        return null;
    }

    private string? ConfirmAndDelete(T item)
    {
        // Only index 0, the "Sì" button, deletes; any other result cancels.
        var result = MessageBox.Query(_app, "Conferma", $"Sei sicuro di voler eliminare '{_displayName(item)}'?", "Sì", "No");
        if (result != 0)
        {
            return null;
        }

        try
        {
            _operations.Delete(_id(item), _cancellationToken).GetAwaiter().GetResult();
            return null;
        }
        catch (Exception ex)
        {
            // The message is returned to Run, which shows it in the info label after reloading.
            return ex.Message;
        }
    }

    /// <summary>
    /// Closes the list window with the action still None, which the loop treats as a plain reload.
    /// </summary>
    private void HandleEscapeKey(object? _, Key key)
    {
        if (key == Key.Esc)
        {
            _app.RequestStop();
            key.Handled = true;
        }
    }
}
