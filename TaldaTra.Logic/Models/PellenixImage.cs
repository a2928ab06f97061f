/*
 * Image upload metadata mirroring the descriptive arguments of UploadImage.
 */
namespace TaldaTra.Logic.Models;

public class PellenixImage
{
    public string? fileDescription { get; set; }
    public string? uploadType { get; set; }
    public string? typeId { get; set; }
    public string? detailName { get; set; }
   
}
