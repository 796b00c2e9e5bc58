/*
 * The photo editor's tools, with None as its own choice.
 */
namespace GenieTake.App.ViewModels;

public enum PhotoTool
{
    None,
    RemoveArea,
    Blur,
    Number,
    Callout,
    Text,
    Pen,
    Highlighter,
    Arrow,
    Rectangle,
    Ellipse,
    Eraser
}
