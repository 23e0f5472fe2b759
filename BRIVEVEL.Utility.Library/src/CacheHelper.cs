/*
 * Wraps the process-wide default MemoryCache behind static get, set and remove calls keyed by
 * string. Every method rejects a null or empty key first and catches exceptions, so callers get
 * default(T) or false instead of an error. The three set overloads differ only in how the absolute
 * expiry is found: ten years from now, now plus a span, or a given moment. A value stored by a set
 * call is read back with GetMemoryCacheItem using the same key and the type it was stored as.
 */
using System;

namespace BRIVEVEL.Utility.Library
{
    /// <summary>
    /// 缓存帮助类
    /// </summary>
    public class CacheHelper
    {
        /// <summary>
        /// 获取内存缓存对象
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="key">缓存名称</param>
        /// <returns>缓存实体</returns>
        public static T GetMemoryCacheItem<T>(string key)
        {
            // The exception thrown for an empty key is caught by the handler below, so an empty
            // key yields default(T) just as a missing key does.
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    throw new Exception("键值不能为空");
                }
                // Contains and Get are two separate lookups. If an entry expires between them, Get
                // returns null; the cast then gives null for a reference type or throws for a
                // value type, and the catch turns that into default(T).
                if (System.Runtime.Caching.MemoryCache.Default.Contains(key))
                {
                    // The cast throws InvalidCastException when the stored value is not a T, e.g.
                    // an int read as string, so a type mismatch returns default(T) like a miss.
                    return (T)System.Runtime.Caching.MemoryCache.Default.Get(key);
                }
                else
                {
                    return default(T);
                }
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// 设置内存缓存对象（默认是10年有效）
        /// </summary>
        /// <param name="key">缓存名称</param>
        /// <param name="obj">实体对象</param>
        /// <returns></returns>
        public static bool SetMemoryCacheItem(string key, object obj)
        {
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    return false;
                }
                // Set replaces any existing entry for the key. A null obj makes Set throw, which
                // returns false.
                System.Runtime.Caching.MemoryCache.Default.Set(key, obj, DateTimeOffset.Now.AddYears(10));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 设置缓存内存对象
        /// </summary>
        /// <param name="key">缓存名称</param>
        /// <param name="obj">实体对象</param>
        /// <param name="timespan">有效时间</param>
        /// <returns></returns>
        public static bool SetMemoryCacheItem(string key, object obj, TimeSpan timespan)
        {
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    return false;
                }
                // The expiry is the current time plus the span, so a five-minute span set at 10:00
                // expires at 10:05. A span large enough to overflow DateTimeOffset throws, and the
                // method returns false.
                System.Runtime.Caching.MemoryCache.Default.Set(key, obj, DateTimeOffset.Now.Add(timespan));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 设置缓存内存对象
        /// </summary>
        /// <param name="key">缓存名称</param>
        /// <param name="obj">实体对象</param>
        /// <param name="endtime">有效时间</param>
        /// <returns></returns>
        public static bool SetMemoryCacheItem(string key, object obj, DateTime endtime)
        {
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    return false;
                }
                // The DateTime converts implicitly to DateTimeOffset. A Local or Unspecified Kind
                // is read as local time.
                System.Runtime.Caching.MemoryCache.Default.Set(key, obj, endtime);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 移除缓存内存对象
        /// </summary>
        /// <param name="key">键值名称</param>
        /// <returns></returns>
        public static bool RemoveMemoryCacheItem(string key)
        {
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    return false;
                }
                // A key that is absent still returns true, so the result only tells whether the
                // key was usable and nothing threw.
                if (System.Runtime.Caching.MemoryCache.Default.Contains(key))
                {
                    System.Runtime.Caching.MemoryCache.Default.Remove(key);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
