/*
 * Delivery sale intake, with an int-returning run and marking of delivery orders accepted here.
 */
using System;
using System.Threading.Tasks;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IDeliverySaleIntakeService
{
    Task<int> ProcessAsync();
    void MarkAcceptedHere(Guid deliveryOrderId);
    void ForgetAcceptedHere(Guid deliveryOrderId);
}
