/*
 * Returns uploaded images directly as PellenixImage models, so no DTO or mapping step sits in
 * between.
 */
using TaldaTra.Logic.Models;

namespace TaldaTra.LorveTra.Responses;

[Serializable]
public class ImageUploadResponseDto
{
    public string ResultCode { get; set; }
    public string ResultReason { get; set; }
    public PellenixImage[] Data { get; set; }
}
