/*
 * Declares two WPF attached properties, a boolean flag and a double rotation value, each with
 * static get and set accessors that read and write the value on any DependencyObject.
 */
namespace BelbeRex;

using System.Windows;

/// <summary>
/// Attached property holder for menu item icon boxing and icon rotation.
/// </summary>
public static class MenuIconBox
{
    /// <summary>
    /// Elements that never set this flag report the metadata default, false.
    /// </summary>
    public static readonly DependencyProperty IsBoxedProperty =
        DependencyProperty.RegisterAttached("IsBoxed", typeof(bool), typeof(MenuIconBox),
            new PropertyMetadata(false));

    /// <summary>
    /// The unboxing cast holds because registration limits stored values to bool.
    /// </summary>
    public static bool GetIsBoxed(DependencyObject element) =>
        (bool)element.GetValue(IsBoxedProperty);

    public static void SetIsBoxed(DependencyObject element, bool value) =>
        element.SetValue(IsBoxedProperty, value);

    /// <summary>
    /// Defaults to 0.0, and no range check or change callback applies to it.
    /// </summary>
    public static readonly DependencyProperty RotationProperty =
        DependencyProperty.RegisterAttached("Rotation", typeof(double), typeof(MenuIconBox),
            new PropertyMetadata(0.0));

    public static double GetRotation(DependencyObject element) =>
        (double)element.GetValue(RotationProperty);

    public static void SetRotation(DependencyObject element, double value) =>
        element.SetValue(RotationProperty, value);
}
