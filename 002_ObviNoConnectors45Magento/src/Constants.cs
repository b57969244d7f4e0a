/*
 * Holds the string constants a Magento connector uses: a connector name, icon file names for its
 * pull and push sides, ID and description pairs naming each import or export type, and keys that
 * map specific header options to generic option slots. Most ID constants have a _DESC twin that
 * holds a spaced display label.
 */
namespace ObviNo.Connectors45.Magento {
    /// <summary>
    /// Every member is a const, so its value is compiled into any code that references it, and
    /// changing one needs that code rebuilt.
    /// </summary>
    public class Constants {
        // Meta Document constants
        public const string CONNECTOR_NAME = "Magento";
        /// <summary>
        /// Icon values are bare file names with no directory, so where the file is found depends on
        /// the code that loads it.
        /// </summary>
        public const string PULL_CONNECTOR_ICON = "MageLogoPull.bmp";
        public const string PULL_META_DOCUMENT = "";
        public const string PUSH_CONNECTOR_ICON = "MageLogoPush.bmp";
        public const string PUSH_META_DOCUMENT = "";

        // Import Type IDs
        public const string CUSTOMER = "Customer";
        /// <summary>
        /// A type ID is a PascalCase identifier without spaces, and its _DESC twin is the spaced
        /// label; for example CustomerAddress pairs with Customer Address.
        /// </summary>
        public const string CUSTOMER_DESC = "Customer";
        public const string CUSTOMER_ADDRESS = "CustomerAddress";
        public const string CUSTOMER_ADDRESS_DESC = "Customer Address";
        public const string CUSTOMER_SUBLOGIN = "CustomerSublogin";
        public const string CUSTOMER_SUBLOGIN_DESC = "Customer Sublogin";
        /// <summary>
        /// Kept as an ID separate from CustomerSublogin, so the two sublogin types stay distinct
        /// wherever IDs are compared.
        /// </summary>
        public const string OBVINO_CUSTOMER_SUBLOGIN = "ObviNoCustomerSublogin";
        public const string OBVINO_CUSTOMER_SUBLOGIN_DESC = "ObviNo Customer Sublogin";
        public const string CUSTOMER_CREDIT = "CustomerCredit";
        public const string CUSTOMER_CREDIT_DESC = "Customer Credit";
        /// <summary>
        /// Batch variants get their own IDs rather than reusing Customer and CustomerAddress, so
        /// batch and single-record imports are told apart by ID.
        /// </summary>
        public const string CUSTOMER_BATCH = "CustomerBatch";
        public const string CUSTOMER_BATCH_DESC = "Customer Batch";
        public const string CUSTOMER_ADDRESS_BATCH = "CustomerAddressBatch";
        public const string CUSTOMER_ADDRESS_BATCH_DESC = "Customer Address Batch";

        public const string ITEM = "Item";
        public const string ITEM_DESC = "Item";
        public const string ITEM_GROUP_PRICE = "ItemGroupPrice";
        public const string ITEM_GROUP_PRICE_DESC = "Item Group Price";
        public const string ITEM_TIER_PRICE = "ItemTierPrice";
        public const string ITEM_TIER_PRICE_DESC = "Item Tier Price";

        /// <summary>
        /// SalesOrder and Order are two distinct IDs; code matching on one will not match the
        /// other.
        /// </summary>
        public const string SALES_ORDER = "SalesOrder";
        public const string SALES_ORDER_DESC = "Sales Order";
        public const string ORDER = "Order";
        public const string ORDER_DESC = "Order";
        public const string ORDER_DETAIL = "OrderDetail";
        public const string ORDER_DETAIL_DESC = "Order Detail";
        public const string ORDER_DETAIL_OPTIONS = "OrderDetailOptions";
        public const string ORDER_DETAIL_OPTIONS_DESC = "Order Detail Options";
        public const string ORDER_PAYMENT = "OrderPayment";
        public const string ORDER_PAYMENT_DESC = "Order Payment";
        public const string ORDER_PAYMENT_ADDITIONAL_INFORMATION = "OrderPaymentAdditionalInformation";
        public const string ORDER_PAYMENT_ADDITIONAL_INFORMATION_DESC = "Order Payment Additional Information";
        public const string ORDER_PAYMENT_TRANSACTION = "OrderPaymentTransaction";
        public const string ORDER_PAYMENT_TRANSACTION_DESC = "Order Payment Transaction";
        /// <summary>
        /// Unlike the type IDs around it, this is a lowercase order status value with no _DESC
        /// label.
        /// </summary>
        public const string ORDER_READER_DEFAULT_STATUS = "pending";

        // ObviNo Mass Download Connector Export Schedule Items
        public const string MASS_ITEM_MASTER_DOWNLOAD = "RAPIDWebSyncItemMaster";
        public const string MASS_ITEM_MASTER_DOWNLOAD_DESC = "RAPID Web Sync Item Master";
        public const string MASS_ITEM_CATEGORY_DOWNLOAD = "RAPIDWebSyncItemCategory";
        public const string MASS_ITEM_CATEGORY_DOWNLOAD_DESC = "RAPID Web Sync Item Category";

        // ObviNo Batch Import Types
        public const string ITEM_BATCH_BRANDING = "RAPID Web Sync Item Batch";
        public const string ITEM_BATCH = "ItemBatch";
        public const string ITEM_BATCH_DESC = "Item Batch";
        public const string ITEM_BATCH_GROUP_PRICE = "ItemBatchGroupPrice";
        public const string ITEM_BATCH_GROUP_PRICE_DESC = "Item Batch Group Price";
        public const string ITEM_BATCH_TIER_PRICE = "ItemBatchTierPrice";
        public const string ITEM_BATCH_TIER_PRICE_DESC = "Item Batch Tier Price";

        /// <summary>
        /// Invoice, credit memo and shipment types follow the same pattern: a parent ID plus child
        /// IDs built from the parent name and a suffix such as Item, Comment or Detail.
        /// </summary>
        public const string INVOICE = "Invoice";
        public const string INVOICE_DESC = "Invoice";
        public const string INVOICE_ITEM = "InvoiceItem";
        public const string INVOICE_ITEM_DESC = "Invoice Item";
        public const string INVOICE_COMMENT = "InvoiceComment";
        public const string INVOICE_COMMENT_DESC = "Invoice Comment";
        public const string INVOICE_DETAIL = "InvoiceDetail";
        public const string INVOICE_DETAIL_DESC = "Invoice Detail";
        public const string CREDIT_MEMO = "CreditMemo";
        public const string CREDIT_MEMO_DESC = "Credit Memo";
        public const string CREDIT_MEMO_ITEM = "CreditMemoItem";
        public const string CREDIT_MEMO_ITEM_DESC = "Credit Memo Item";
        public const string CREDIT_MEMO_COMMENT = "CreditMemoComment";
        public const string CREDIT_MEMO_COMMENT_DESC = "Credit Memo Comment";
        public const string SHIPMENT = "Shipment";
        public const string SHIPMENT_DESC = "Shipment";
        public const string SHIPMENT_DETAIL = "ShipmentDetail";
        public const string SHIPMENT_DETAIL_DESC = "Shipment Detail";
        public const string SHIPMENT_COMMENTS = "ShipmentComments";
        public const string SHIPMENT_COMMENTS_DESC = "Shipment Comments";
        public const string SHIPMENT_TRACKS = "ShipmentTracks";
        public const string SHIPMENT_TRACKS_DESC = "Shipment Tracks";

        /// <summary>
        /// TierPrices and GroupPrices have no _DESC twin and are separate from the ItemTierPrice
        /// and ItemGroupPrice IDs, so they cannot be swapped for them.
        /// </summary>
        public const string TIER_PRICES = "TierPrices";
        public const string GROUP_PRICES = "GroupPrices";

        // Specific Header Field Options
        public const string OPTION_ORDER_STATUS = "Option1";
        public const string OPTION_RECORD_COUNT = "Option2";
        public const string OPTION_STARTING_INCREMENT_ID = "Option3";
        public const string OPTION_CUSTOM_HEADER_FIELDS = "Option4";
        /// <summary>
        /// The slots are not declared in number order: store IDs use Option5 and custom detail
        /// fields use Option6, so check the value rather than the position when adding a slot.
        /// </summary>
        public const string OPTION_CUSTOM_DETAIL_FIELDS = "Option6";
        public const string OPTION_STORE_ID_LIST = "Option5";
    }
}
