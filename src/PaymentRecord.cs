/*
 * Payment enums: who processed a payment, what kind of record it is, why it was refunded, and
 * which step it reached. Record types and steps start at 1, so 0 is not a member of those two.
 */
namespace BrisaTec.Ccg {
public enum PaymentProvider {
  None = 0,
  Test = 1,
  Xsolla = 2,
  Steam = 3,
  Google = 4,
  Apple = 5,
  UnityIapFake = 6
}

public enum PaymentRecordType {
  Purchase = 1,
  Refund = 2,
  RedeemCode = 3,
  CsrGrant = 4
}

public enum RefundReason {
  None = 0,
  PublisherRefund = 1,
  Chargeback = 2,
  IntegrationError = 3,
  Fraud = 4,
  TestPayment = 5,
  ExpiredInvoice = 6,
  PaymentSystemRefused = 7,
  PaymentSystemCanceled = 8,
  UserInitiatedRefund = 9,
  GameInitiatedRefund = 10,
  AccountReportedFraud = 11,
  FriendlyFraud = 12,
  /// <summary>
  /// PaymentSystemRefund is 100, apart from the run of 1 to 12 above.
  /// </summary>
  PaymentSystemRefund = 100
}

public enum PaymentStep {
  Initiated = 1,
  UserCancel = 2,
  ClientError = 3,
  ClientSuccess = 4,
  Paid = 5,
  Refunded = 6,
  ServerError = 7
}
}
