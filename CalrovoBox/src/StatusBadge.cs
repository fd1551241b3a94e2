/*
 * Plain holder pairing an item id with its badge border and label.
 */
using System.Windows;
using System.Windows.Controls;

public class StatusBadge
{
    public string itemId;
    public Border box;
    public TextBlock label;
}
