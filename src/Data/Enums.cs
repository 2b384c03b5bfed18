/*
 * Enumerations for the models and settings; sync parses feed account types into AccountType.
 */
namespace Prilenia.Data.Enums;

public enum OwnerType { Personal, Business }

public enum AccountType { Checking, Savings, Cash, CreditCard, Loan }

public enum AssetType { Cryptocurrency, Other }

public enum DatabaseMode { Local, Network }
