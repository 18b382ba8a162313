/*
 * When attached to a data grid, hooks its column generation and makes every generated column
 * read-only except one bound to a property named Comments.
 */
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ToolSync.Behaviours;

public class AutoGeneratingColumnBehaviour : Behavior<DataGrid>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.AutoGeneratingColumn += OnAutoGeneratingColumn;
    }

    protected override void OnDetaching()
    {
        // Unhooks the handler so a detached grid no longer calls into this behaviour.
        AssociatedObject.AutoGeneratingColumn -= OnAutoGeneratingColumn;
        base.OnDetaching();
    }

    private void OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Ensure only the "Comments" column is editable
        if (e.PropertyName == "Comments")
            e.Column.IsReadOnly = false;
        else
            e.Column.IsReadOnly = true;
    }
}
