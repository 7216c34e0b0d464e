namespace RenreNor.Utils.Models
{
    /// <summary>
    /// Outcome of a library call: Success 0 = ok, anything else = failure described in ErrorMessage.
    /// </summary>
    public class Result
    {
        public int Success { get; set; }
        public string ErrorMessage { get; set; }
        public object Data { get; set; }
    }
}
