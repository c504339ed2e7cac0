/*
 * Payment order fields, all kept as strings: number, amount, creation date, recipient IBAN,
 * currency.
 */
namespace LanleRex.GlobalModels;

public class PaymentOrder
{
    public string OrderNumber { get; set; }

    public string Amount { get; set; }

    public string CreationDate { get; set; }
    public string RecipientIBAN { get; set; }
    public string Currency { get; set; }
}
