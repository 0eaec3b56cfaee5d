/*
 * Stand-in for the POS host's side of the plug-in API, shared by the example and the tests: an
 * operation service that keeps the payment systems registered with it, and a plain order and
 * payment item carrying an Id. It is not the host and checks no licence.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api
{
    public sealed class HostOperationService : IOperationService
    {
        public readonly List<IPaymentProcessor> PaymentSystems = new List<IPaymentProcessor>();

        public IDisposable RegisterPaymentSystem(
            IPaymentProcessor paymentProcessor,
            bool canProcessPaymentsSilently,
            FiscalPaymentTypeGroup fiscalPaymentTypeGroup)
        {
            PaymentSystems.Add(paymentProcessor);
            return new Registration(() => PaymentSystems.Remove(paymentProcessor));
        }

        private sealed class Registration : IDisposable
        {
            private readonly Action unregister;

            public Registration(Action unregister)
            {
                this.unregister = unregister;
            }

            public void Dispose()
            {
                unregister();
            }
        }
    }

    public sealed class HostOrder : IOrder
    {
        public Guid Id { get; set; }
    }

    public sealed class HostPaymentItem : IPaymentItem
    {
        public Guid Id { get; set; }
    }
}
