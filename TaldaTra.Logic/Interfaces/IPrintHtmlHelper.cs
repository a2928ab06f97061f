/*
 * Prints HTML content asynchronously to a printer chosen by name.
 */
namespace TaldaTra.Logic.Interfaces;

public interface IPrintHtmlHelper
{
    Task Print(string printName, string contentHtml);
}
