/*
 * Holds the title, message and outcome that a progress dialog shows. It starts busy with default
 * texts. SetBusy and Complete overwrite these values and then raise Changed so that listeners can
 * read them again.
 */
namespace IxveRo.Services.Payment.Hugin
{
    /// <summary>
    /// Yükleme diyaloğunun hangi adımda olduğunu UI'dan anlık okumak için
    /// kısa bir durum mesajı tutar.
    /// </summary>
    public sealed class HuginProgressState
    {
        public bool IsBusy { get; private set; } = true;
        public bool Success { get; private set; }
        public string Title { get; private set; } = "Yazarkasa";
        public string Message { get; private set; } = "Mali fiş yazdırılıyor...";
        /// <summary>
        /// Only Complete sets this, so SetBusy leaves any earlier receipt number in place.
        /// </summary>
        public string? ReceiptNo { get; private set; }

        /// <summary>
        /// Raised synchronously on the caller's thread, after every property has been updated.
        /// </summary>
        public event Action? Changed;

        public void SetBusy(string title, string message)
        {
            IsBusy = true;
            Success = false;
            Title = title;
            Message = message;
            Changed?.Invoke();
        }

        public void Complete(bool success, string message, string? receiptNo = null)
        {
            IsBusy = false;
            Success = success;
            // The title comes from the success flag alone; the caller supplies only the message.
            Title = success ? "Fiş Yazdırıldı" : "İşlem Tamamlanamadı";
            Message = message;
            ReceiptNo = receiptNo;
            Changed?.Invoke();
        }
    }
}
