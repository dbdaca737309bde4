/*
 * Turns a content ID into a pair of store URLs by probing region-specific JSON endpoints with HEAD
 * requests, and downloads and parses the JSON of a found endpoint. GetStoreLink picks the
 * candidate regions from the ID's first character and tries them in order until IsValidURL
 * succeeds. It records in a field whether the matching locale was English, and returns a
 * two-element array holding the page link and the JSON link. On a miss or an unrecognized region
 * it throws nothing to the caller; instead both elements carry the same error message, which
 * callers detect by its text. IsEnglish only has meaning after a GetStoreLink call on the same
 * instance.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;

namespace CID_Info_Provider
{
    class Check_WebStore
    {
        #region Public Properties
        /// <summary>
        /// Starts true and changes only when a region probe succeeds, except in the 'H' case; after
        /// a failed lookup it still holds the value from the previous success, or true on a new
        /// instance.
        /// </summary>
        private bool isEnglish = true;
        public bool IsEnglish { get => isEnglish; }

        #endregion Public Properties

        #region Constants

        private const string USER_AGENT = "I'll grab this... -D";

        #endregion Constants

        #region Public Methods

        /// <summary>
        /// Downloads the document at link and parses it as a single JSON object. Network errors
        /// from OpenRead and parse errors from JObject.Parse are not caught here and reach the
        /// caller, unlike the errors inside GetStoreLink.
        /// </summary>
        public JObject GetStoreInfo(string link)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", USER_AGENT);
                using (Stream softwareIndex = wc.OpenRead(link))
                using (StreamReader reader = new StreamReader(softwareIndex))
                    return JObject.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Returns { page link, JSON link } or two identical error messages. For example, a cid
        /// starting with 'U' tries the US, then the HK, then the BR endpoint, and stops at the
        /// first that answers.
        /// </summary>
        public string[] GetStoreLink(string cid)
        {
            bool exists = false;
            string jsonLink = string.Empty;
            string link = string.Empty;
            // The array holds the empty strings assigned above, so reassigning link and jsonLink
            // in the loops leaves it unchanged; it is filled only once the final check has passed.
            string[] storelink = { link, jsonLink };

            try
            {
                // An empty cid makes cid[0] throw IndexOutOfRangeException and a null cid throws
                // NullReferenceException; neither is caught by the handlers below.
                switch (cid[0])
                {
                    case 'U':
                        {
                            string[] lang1 = { "en-us", "en-hk", "en-br" };
                            string[] lang2 = { "US/en", "HK/en", "BR/en" };
                            // lang1 and lang2 are read with the same index, so they must stay the
                            // same length and aligned: lang1[l] builds the page link and lang2[l]
                            // the JSON link for the same region.
                            for (int l = 0; l < lang1.Length; l++)
                            {
                                link = "https://store.playstation.com/#!/" + lang1[l] + "/cid=" + cid;
                                jsonLink = "https://store.playstation.com/store/api/chihiro/00_09_000/container/" + lang2[l] + "/999/" + cid;
                                exists = IsValidURL(jsonLink);
                                if (exists)
                                {
                                    isEnglish = true;
                                    break;
                                }
                            }
                        }
                        break;

                    case 'J':
                        {
                            string[] lang1 = { "en-hk", "ja-jp" };
                            string[] lang2 = { "HK/en", "JP/ja" };
                            for (int l = 0; l < lang1.Length; l++)
                            {
                                link = "https://store.playstation.com/#!/" + lang1[l] + "/cid=" + cid;
                                jsonLink = "https://store.playstation.com/store/api/chihiro/00_09_000/container/" + lang2[l] + "/999/" + cid;
                                exists = IsValidURL(jsonLink);
                                if (exists)
                                {
                                    // The flag comes from the locale prefix, so "en-hk" gives true
                                    // and "ja-jp" gives false.
                                    isEnglish = lang1[l].StartsWith("en-");
                                    break;
                                }
                            }
                        }
                        break;

                    case 'E':
                        {
                            // These 21 English locales are probed before any of the other
                            // languages, so a title listed in both kinds of region resolves to an
                            // English one.
                            string[] lang1 = {
                                            // ENGLISH only languages
                                            "en-gb", "en-bg", "en-hr", "en-cy", "en-cz", "en-dk", "en-fi",
                                            "en-gr", "en-hu", "en-is", "en-ie", "en-il", "en-no", "en-mt",
                                            "en-ro", "en-pl", "en-sk", "en-si", "en-se", "en-tr", "en-hk"
                                          };

                            string[] lang2 = {
                                            // ENGLISH only languages
                                            "GB/en", "BG/en", "HR/en", "CY/en", "CZ/en", "DK/en", "FI/en",
                                            "GR/en", "HU/en", "IS/en", "IE/en", "IL/en", "NO/en", "MT/en",
                                            "RO/en", "PL/en", "SK/en", "SI/en", "SE/en", "TR/en", "HK/en"
                                          };

                            // lang3 and lang4 hold 22 entries each and are index-aligned like
                            // lang1 and lang2; a match in these lists sets isEnglish to false.
                            string[] lang3 = {
                                            // Other languages
                                            "es-es", "fr-fr", "it-it", "de-de", "ru-ru",
                                            "nl-be", "fr-be", "da-dk", "fr-lu", "de-lu",
                                            "nl-nl", "no-no", "de-at", "pl-pl", "pt-pt",
                                            "de-ch", "fr-ch", "fi-fi", "sv-se", "it-ch",
                                            "tr-tr", "ru-ua"
                                          };

                            string[] lang4 = {
                                            // Other languages
                                            "ES/es", "FR/fr", "IT/it", "DE/de", "RU/ru",
                                            "BE/nl", "BE/fr", "DK/da", "LU/fr", "LU/de",
                                            "NL/nl", "NO/no", "AT/de", "PL/pl", "PT/pt",
                                            "CH/de", "CH/fr", "FI/fi", "SE/sv", "CH/it",
                                            "TR/tr", "UA/ru"
                                          };

                            for (int l = 0; l < lang1.Length; l++)
                            {
                                link = "https://store.playstation.com/#!/" + lang1[l] + "/cid=" + cid;
                                jsonLink = "https://store.playstation.com/store/api/chihiro/00_09_000/container/" + lang2[l] + "/999/" + cid;
                                exists = IsValidURL(jsonLink);
                                if (exists)
                                {
                                    isEnglish = true;
                                    break;
                                }
                            }

                            // Leaving the case here skips the other-language probes once an
                            // English region has matched.
                            if (exists)
                                break;

                            for (int l = 0; l < lang3.Length; l++)
                            {
                                link = "https://store.playstation.com/#!/" + lang3[l] + "/cid=" + cid;
                                jsonLink = "https://store.playstation.com/store/api/chihiro/00_09_000/container/" + lang4[l] + "/999/" + cid;
                                exists = IsValidURL(jsonLink);
                                if (exists)
                                {
                                    isEnglish = false;
                                    break;
                                }
                            }
                        }
                        break;

                    // Only one region is tried. isEnglish is set before the probe, so it becomes
                    // true even when the lookup fails.
                    case 'H':

                        link = "https://store.playstation.com/#!/en-hk/cid=" + cid;
                        jsonLink = "https://store.playstation.com/store/api/chihiro/00_09_000/container/HK/en/999/" + cid;
                        isEnglish = true;
                        exists = IsValidURL(jsonLink);
                        break;

                    case 'K':
                        {
                            string[] lang1 = { "en-hk", "en-sg" };
                            string[] lang2 = { "HK/en", "SG/en" };
                            for (int l = 0; l < lang1.Length; l++)
                            {
                                link = "https://store.playstation.com/#!/" + lang1[l] + "/cid=" + cid;
                                jsonLink = "https://store.playstation.com/store/api/chihiro/00_09_000/container/" + lang2[l] + "/999/" + cid;
                                exists = IsValidURL(jsonLink);
                                if (exists)
                                {
                                    isEnglish = true;
                                    break;
                                }
                            }
                        }
                        break;

                    // 'F', 'G', 'I' and every other first character are rejected in the same way;
                    // the throw is caught below and becomes the "Unknown Region" message.
                    case 'F':
                    case 'G':
                    case 'I':
                    default:
                        throw new UnknownRegionException();
                }

                // Probes the last jsonLink again. After a loop that matched nothing, this is the
                // last candidate in the list. After a match it is a second HEAD request for the
                // same URL.
                exists = IsValidURL(jsonLink);
                if (!exists)
                {
                    // The throw moves control straight to the NotFoundException handler, which
                    // builds the error pair.
                    throw new NotFoundException();
                }
                else
                {
                    storelink[0] = link;
                    storelink[1] = jsonLink;
                    return storelink;
                }
            }
            catch (NotFoundException)
            {
                // Both elements get the same text, so a caller reading either index can spot the
                // failure. Get_PKG_URL_Info matches against this exact wording, so the two must
                // change together.
                storelink[0] = string.Format("{0} not found (HTTP error 404)", cid);
                storelink[1] = string.Format("{0} not found (HTTP error 404)", cid);
                return storelink;
            }
            catch (UnknownRegionException)
            {
                storelink[0] = string.Format("{0} is invalid or belongs to an unknown region (Unknown Region)", cid);
                storelink[1] = string.Format("{0} is invalid or belongs to an unknown region (Unknown Region)", cid);
                return storelink;
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Sends a HEAD request and returns true whenever GetResponse returns. GetResponse throws
        /// WebException for HTTP error statuses such as 404 and for connection failures, so both of
        /// these give false. A malformed URL makes WebRequest.Create throw UriFormatException,
        /// which is not caught.
        /// </summary>
        private static bool IsValidURL(string chkUrl)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(chkUrl);
            webRequest.Method = "HEAD";
            webRequest.UserAgent = USER_AGENT;

            try
            {
                // The response is disposed at once; only the fact that one arrived matters.
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }

        #endregion Private Methods
    }
}
