/*
 * Keeps one DynamicValue per DynamicValueType in Values, indexed by the enum's int value, each
 * pairing the type with the function that combines two values.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
  public struct DynamicValue {
    /// <summary>
    /// Sized by the number of enum names; types not registered stay default, with a null
    /// AggregationFn.
    /// </summary>
    public static readonly DynamicValue[] Values = new DynamicValue[Enum.GetNames(typeof(DynamicValueType)).Length];

    public readonly DynamicValueType DynamicValueType;
    public readonly Func<int, int, int> AggregationFn;

    static DynamicValue() {
      Register(DynamicValueType.None, AssertFalse);
      Register(DynamicValueType.Attack, Sum);
      Register(DynamicValueType.Health, Sum);
    }

    private DynamicValue(DynamicValueType type, Func<int, int, int> aggregationFn) {
      DynamicValueType = type;
      AggregationFn = aggregationFn;
    }

    public static DynamicValue Get(DynamicValueType type) {
      return Values[(int)type];
    }

    private static void Register(DynamicValueType type, Func<int, int, int> aggregationFn) {
      Values[(int)type] = new DynamicValue(type, aggregationFn);
    }

    /// <summary>
    /// Registered for None and always yields 0.
    /// </summary>
    private static int AssertFalse(int a, int b) {
      return 0;
    }

    private static int Sum(int a, int b) {
      return a + b;
    }
  }
}
