namespace TaldaTra.Logic.Models;

public class PellenixPageScanPayload
{
    /// <summary>
    /// Callback URL to receive scan results (e.g., "/api/callback")
    /// </summary>
    public string? CallbackUrlPath { get; set; }
    
    /// <summary>
    /// Type to use in callback (defaults to scan task value)
    /// </summary>
    public string? Type { get; set; }
    
    /// <summary>
    /// Unique identifier for callback purposes (defaults to scan task UUID)
    /// </summary>
    public string? TypeID { get; set; }
    
    /// <summary>
    /// Optional consignor description of what's being scanned. Max 255 chars
    /// </summary>
    public string? DetailText { get; set; }
    
    /// <summary>
    /// Specific scanner device ID to use for scanning
    /// </summary>
    public string? DeviceTypeID { get; set; }
    
    /// <summary>
    /// Detail name for callback purposes
    /// </summary>
    public string? DetailName { get; set; }
    
    /// <summary>
    /// Requested DPI
    /// </summary>
    public int? RequestedDpi { get; set; }
}
