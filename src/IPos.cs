using System.Threading.Tasks;

namespace PosManager
{
    /// <summary>
    /// The calls that the point-of-sale program makes on a payment terminal.
    /// </summary>
    public interface IPos
    {
        bool Init();
        bool CheckState();
        Task<(bool, string[])> PaymentRequest(bool externalTicket, double importo, string terminalID);
    }
}
