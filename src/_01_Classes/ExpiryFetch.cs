/*
 * Reads the expiry for NIFTY, BANKNIFTY and FINNIFTY, one after another, from a MongoDB collection
 * and stores it with a display text in App.GlobalVariables. A symbol with no matching document
 * gets a closed-market text instead. No connection or no collection skips only that symbol, while
 * an exception stops the remaining symbols and shows a restart message.
 */
using MongoDB.Driver;
using System;
using System.Threading.Tasks;

namespace QuaroDor._01_Classes
{
    public static class ExpiryFetch
    {
        public static async Task InitializeExpiryDatesAsync()
        {
            try
            {
                await FetchExpiry("NIFTY");
                await FetchExpiry("BANKNIFTY");
                await FetchExpiry("FINNIFTY");
            }
            catch (Exception ex)
            {
                // A lookup that throws, such as a document without a string "expiry", ends here,
                // so later symbols are not fetched.
                AppLogger.LogError("Failed to fetch expiry data", ex);
                MessageBoxHelper.Show("Failed to load expiry data. Please restart the application.", false);
            }
        }

        private static async Task FetchExpiry(string searchName)
        {
            // The check repeats for each symbol, so with no connection this message can appear
            // three times.
            if (!await NetworkCheck.IsInternetAvailableAsync())
            {
                MessageBoxHelper.Show("No Internet Connectivity. Please check your network connection.", false);
                return;
            }

            var collection = GlobalDatabase.ExpiryDatabase?.GetCollection<MongoDB.Bson.BsonDocument>(App.GlobalVariables.HintsCollectionName);
            if (collection is null)
            {
                AppLogger.Log($"Expiry fetch skipped for {searchName}: Mongo Hints collection unavailable.");
                return;
            }

            var filter = Builders<MongoDB.Bson.BsonDocument>.Filter.Eq("name", searchName);

            // No sort is given, so if several documents match, which one comes first is not fixed.
            var result = await collection.Find(filter).FirstOrDefaultAsync();
            if (result != null)
            {
                // An expiry of "W1" gives "Expiry Week: W1"; a missing or non-string field throws.
                string expiry = result["expiry"].AsString;
                string expiryText = $"Expiry Week: {expiry}";

                switch (searchName)
                {
                    case "NIFTY":
                        App.GlobalVariables.Niftyexpiry = expiry;
                        App.GlobalVariables.Niftyexpirytext = expiryText;
                        break;
                    case "BANKNIFTY":
                        App.GlobalVariables.Bankniftyexpiry = expiry;
                        App.GlobalVariables.Bankniftyexpirytext = expiryText;
                        break;
                    case "FINNIFTY":
                        App.GlobalVariables.Finniftyexpiry = expiry;
                        App.GlobalVariables.Finniftyexpirytext = expiryText;
                        break;
                }
            }
            else
            {
                // No documents found for this symbol
                switch (searchName)
                {
                    // Only the text changes; the stored expiry keeps its earlier value.
                    case "NIFTY":
                        App.GlobalVariables.Niftyexpirytext = "Market is closed. Enjoy!";
                        break;
                    case "BANKNIFTY":
                        App.GlobalVariables.Bankniftyexpirytext = "Market is closed. Enjoy!";
                        break;
                    case "FINNIFTY":
                        App.GlobalVariables.Finniftyexpirytext = "Market is closed. Enjoy!";
                        break;
                }
            }
        }
    }
}
