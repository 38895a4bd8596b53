/*
 * Declares the cache-update contract and the two enums that describe each request. CacheService,
 * which implements it, writes the store event type as CacheTypeId into tbl_Cache_Queue and into
 * the queued CacheQueue message. It writes the updated-object kind into tbl_Cache_Update_Request.
 */
namespace Lib_Shared.Cache
{
    public interface ICacheService
    {
        /// <summary>
        /// CacheService stamps both table rows with one UTC time taken from its UtcNow getter, then
        /// posts the queue message. A duplicate-key error (2601 or 2627) thrown by the
        /// tbl_Cache_Update_Request insert ends the call quietly, before that post is made.
        /// </summary>
        void PostCacheUpdateRequest(int storeId, StoreEventType eventType, UpdatedObject updatedObject);
    }

    /// <summary>
    /// Members are stored as numbers in CacheTypeId and matched by number in the one-hour expiry
    /// check. Renumbering a member would therefore mismatch rows already in the table.
    /// </summary>
    public enum StoreEventType
    {
        StoreAttributesUpdated = 1,
        CouponPushed = 2,
        GenericStoreDataChanged = 3,
        MenuItemChanged = 4,
        CaloriesChanged = 5,

        // user events
        UserPasswordUpdated = 6
    }

    /// <summary>
    /// Each number lands in the UpdatedObject column of tbl_Cache_Update_Request. None = 0 is also
    /// the value an unset field of this type holds.
    /// </summary>
    public enum UpdatedObject
    {
        None = 0,
        Item = 1, //Item.
        Size = 2, //Item size, upcharges.
        PreModifier = 3,
        Modifier = 4,
        ModifierCategory = 5,
        ModifierWebCategory = 6,
        Tax = 7,
        Setting = 8, //Brand and Store settings.
        IStore = 9, //Stores
        WaitTime = 10,
        OnlineAvailability = 11,
        ThirdPartyAvailability = 12,
        DeliveryZone = 13,
        Coupon = 14,
        CouponCodes = 15,
        MealDealPriority = 16,
        Advertisement = 17,
        TimeOffRequest = 18,
        HouseAccount = 19,
        MerchantAccount = 20,
        PayrollIntegration = 21,
        AccountingIntegration = 22,
        DeliveryIntegration = 23,
        LoyaltyIntegration = 24,
        LoyaltyAvailability = 25,
        ThirdPartyOrderProvider = 26,
        InventoryMixturePrep = 27,
        InventoryItem = 28,
        InventoryMixture = 29,
        InventoryVendor = 30,
        InventoryVendorAvailability = 31,
        InventoryVendorDeliveryDays = 32,
        InventoryContainer = 33,
        Fundraiser = 34,
        BannerImages = 35,
        Donation = 36,
        EarningPoint = 37,
        LoyaltyItem = 38,
        LoyaltyReward = 39,
        MembershipTier = 40,
        Channel = 41,
        Challenge = 42,
        ItemAvailability = 43,
        ItemPrintOrder = 44,
        ItemImages = 45,
        Prices = 46,
        ItemCatagory = 47,
        ItemWebCatagory = 48,
        ItemSubCatagory = 49,
        ModifierDisplayGroud = 50,
        MajorManu = 51,
        Portions = 52,
        Comments = 53,

        SpecialInstructions = 54,
        PricingGroup = 55,
        PaymentTypeAvailability = 56,
        OrderTypeSubType = 57,
        StoreHours = 58,
        HolidayHours = 59,
        PhysicalPrinter = 60,
        VirtualPrinter = 61,
        PermissionLevels = 62,
        PaidOutCode = 63,
        ManagerDiscountReason = 64,
        KPI = 65,
        CallCenterStores = 66,
        VoidCancelReason = 67,
        SMSResponse = 68,
        ServiceCharge = 69,
        AllergyInformation = 70,
        DietaryInformation = 71,
        OrderEntryLayout = 72,
        Station = 73,
        DeliveryZipCode = 74,
        KitchenTag = 75,
        RedeemItemDisplayGroup = 76,
        OnlineAvailabilityModificationReason = 77,
        MarketingRegionZone = 78,
        VirtualStores = 79
    }
}
