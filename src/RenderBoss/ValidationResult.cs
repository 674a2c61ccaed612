/*
 * Holds a license check result: validity, permission to render, and the reason.
 */
using Newtonsoft.Json;

namespace RenderBoss
{
    public class ValidationResult
    {
        public bool validLicense = false;
        public bool canRender = false;
        public string reason = string.Empty;
    }
}
