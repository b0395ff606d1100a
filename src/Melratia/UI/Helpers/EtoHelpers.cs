using System;
using System.Linq.Expressions;
using System.Windows.Input;
using Eto.Forms;

namespace Melratia.UI.Helpers;

/// <summary>
/// Provides helper methods for working with Eto UI controls.
/// </summary>
public static class EtoHelpers
{
    /// <summary>
    /// Creates a label bound to a string property of a view model.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    /// <param name="property">The property expression to bind to.</param>
    /// <returns>The created label control.</returns>
    public static Label CreateBoundLabel<TViewModel>(Expression<Func<TViewModel, string>> property)
    {
        var label = new Label();
        // The binding resolves against the control's DataContext, so the text follows whichever
        // view model is set later.
        label.TextBinding.BindDataContext(property, DualBindingMode.TwoWay);
        return label;
    }

    /// <summary>
    /// Creates a text box bound to a string property of a view model.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    /// <param name="property">The property expression to bind to.</param>
    /// <returns>The created text box control.</returns>
    public static TextBox CreateBoundTextBox<TViewModel>(Expression<Func<TViewModel, string>> property)
    {
        var textBox = new TextBox();
        // Edits typed into the box are written back to the property.
        textBox.TextBinding.BindDataContext(property, DualBindingMode.TwoWay);
        return textBox;
    }

    /// <summary>
    /// Creates a command button bound to a command property of a view model.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    /// <param name="text">The text of the button.</param>
    /// <param name="commandProperty">The command property expression to bind to.</param>
    /// <param name="viewModel">The view model instance.</param>
    /// <returns>The created command button control.</returns>
    public static Button CreateCommandButton<TViewModel>(string text, Expression<Func<TViewModel, ICommand>> commandProperty, TViewModel viewModel)
    {
        var button = new Button { Text = text };
        // The command is read once, when the button is created, so assigning a different command
        // to the property later does not rewire this button.
        var command = commandProperty.Compile().Invoke(viewModel);
        button.Click += (sender, e) =>
        {
            // CanExecute is checked again on click because the state can change before a queued
            // Enabled update has run; a null command makes the click do nothing.
            if (command?.CanExecute(null) == true)
            {
                command.Execute(null);
            }
        };
        // With no command the button stays enabled but inert.
        if (command != null)
        {
            command.CanExecuteChanged += (sender, e) =>
            {
                // CanExecuteChanged may be raised off the UI thread, so the Enabled update is
                // queued onto the UI thread before touching the control.
                Application.Instance.AsyncInvoke(() =>
                {
                    button.Enabled = command.CanExecute(null);
                });
            };
            // Sets the starting state, since the event only reports later changes.
            button.Enabled = command.CanExecute(null);
        }
        return button;
    }

    /// <summary>
    /// Creates a radio button with the given text.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    /// <param name="text">The text of the radio button.</param>
    /// <param name="property">The property expression.</param>
    /// <returns>The created radio button control.</returns>
    public static RadioButton CreateBoundRadioButton<TViewModel>(string text, Expression<Func<TViewModel, bool>> property)
    {
        var radioButton = new RadioButton { Text = text };
        return radioButton;
    }
}
