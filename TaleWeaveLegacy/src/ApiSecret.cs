namespace TaleWeaveLegacy {
    /// <summary>
    /// The contents of secure.json: the DPAPI-protected key, Base64 on disk, and the origin it is bound to.
    /// A new instance means no key.
    /// </summary>
    sealed class ApiSecret {
        public string apiKey = "";
        public string origin = "";
    }
}
