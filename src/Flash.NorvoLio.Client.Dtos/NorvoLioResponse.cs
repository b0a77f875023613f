namespace Flash.NorvoLio.Client.Dtos
{
    /// <summary>
    /// A NorvoLio reply: the data on success, otherwise the error body (or the failure's message).
    /// </summary>
    public class NorvoLioResponse<T>
    {
        public bool IsSuccessStatusCode { get; set; }

        public T Data { get; set; }

        public string Error { get; set; }
    }
}
