/*
 * Maps a sale to a Basket, reserves the wired terminal for its basket id and pushes the serialized
 * basket through TokenBridgeService.Communication.sendBasket. A return of 1 gives a result with
 * success set and completed still false. Any other value clears the reservation, saves a failed
 * result and reports it as completed. Every exception, including the one for a terminal that
 * already holds a basket, becomes a completed failure with status 999.
 */
using System;
using Newtonsoft.Json;
using Renrelix.OKC.Bridge.Models;

namespace Renrelix.OKC.Bridge.Services
{
    /// <summary>
    /// Sends a plain sale to the wired register the way /api/satis does; the final receipt
    /// arrives later by callback type 3 under the basket id.
    /// </summary>
    internal class WiredTokenSender : IOkcSaleSender
    {
        public OkcSendResult SendSale(SaleRequest sale)
        {
            try
            {
                Basket basket = TokenBasketMapper.ToTokenBasket(sale);
                string basketJson = JsonConvert.SerializeObject(basket);

                // Runs before the basket id is marked or sent, so TokenBridgeService and its
                // Communication are set up with these settings first.
                TokenBridgeService.EnsureInitialized(sale.bridgeSettings);
                TokenBridgeService.MarkSaleAsWaiting(basket.basketID);

                // False means another basket is already pending on the terminal. The exception
                // below ends the send, and the catch turns it into a status 999 result.
                if (!TokenBridgeService.SetWiredPendingSale(basket.basketID, basketJson))
                {
                    throw new Exception(
                        "Bu terminale zaten atanmış bir sepet bulunmaktadır.\r\n\r\n" +
                        "Lütfen cihazdaki işlemi tamamlayın veya iptal edin."
                    );
                }

                int sendResult = TokenBridgeService.Communication.sendBasket(basketJson);

                // Only 1 counts as accepted. For any other value the pending slot is freed so a
                // later sale can use the terminal, and the failure is saved under the basket id.
                if (sendResult != 1)
                {
                    string message = "Sepet cihaza gönderilemedi. SendBasket sonucu: " + sendResult;

                    TokenBridgeService.ClearWiredPendingSale(basket.basketID);
                    TokenBridgeService.SaveSaleResult(basket.basketID, sendResult, message, "");

                    return new OkcSendResult
                    {
                        success = false,
                        completed = true,
                        basketID = basket.basketID,
                        status = sendResult,
                        message = message,
                        rawJson = basketJson
                    };
                }

                // completed stays false because the register has not yet reported the receipt.
                return new OkcSendResult
                {
                    success = true,
                    completed = false,
                    basketID = basket.basketID,
                    status = 0,
                    message = "SALE_SENT",
                    rawJson = basketJson
                };
            }
            catch (Exception ex)
            {
                // The basket may never have been built here, so the sale's odemeRefNo is reported
                // instead, and sale itself may be null.
                return new OkcSendResult
                {
                    success = false,
                    completed = true,
                    basketID = sale?.odemeRefNo,
                    status = 999,
                    message = ex.Message,
                    rawJson = ex.ToString()
                };
            }
        }
    }
}
