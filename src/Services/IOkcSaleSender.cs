/*
 * One way of handing a SaleRequest to a register and reporting an OkcSendResult.
 */
using Renrelix.OKC.Bridge.Models;

namespace Renrelix.OKC.Bridge.Services
{
    internal interface IOkcSaleSender
    {
        OkcSendResult SendSale(SaleRequest sale);
    }
}
