/*
 * Small helpers that the add-in's files call where the framework or the Revit API has no member of
 * that form: clamping numbers, substring tests with a comparison, adding to a dictionary only when
 * the key is new, and reading an element id's numeric value.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Qualeza.RevitAddin
{
    /// <summary>Kẹp giá trị vào đoạn [min, max].</summary>
    internal static class Num
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    internal static class FrameworkCompat
    {
        /// <summary>Chuỗi có chứa đoạn con theo kiểu so sánh đã cho không.</summary>
        public static bool Contains(string text, string value, StringComparison comparison) =>
            text != null && text.IndexOf(value, comparison) >= 0;

        /// <summary>Chỉ thêm khi khoá chưa có; trả về true nếu đã thêm.</summary>
        public static bool TryAdd<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }
    }

    internal static class ElementIdCompat
    {
        /// <summary>Giá trị số của ElementId.</summary>
        public static long get_Value(ElementId id) => id.Value;
    }
}
