using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// ローディングTipsを表示順に指定された条件に従って取り出し、
    /// 直近出力されたものと重複しないように、
    /// 指定のロジックで取得するクラス。
    /// </summary>
    public class LoadingTipsPicker
    {
        /// <summary>
        /// 唯一のインスタンス。
        /// </summary>
        private static LoadingTipsPicker instance;
        /// <summary>
        /// 唯一のインスタンスを取得する。
        /// </summary>
        public static LoadingTipsPicker Instance
        {
            // The first read creates the single instance and later reads return that same object,
            // so the random generator, the registered tips and the recent-pick history persist
            // between calls.
            get
            {
                if (instance == null)
                {
                    instance = new LoadingTipsPicker();
                }
                return instance;
            }
        }

        /// <summary>
        /// Tipsを出力する乱数
        /// </summary>
        private IRng Rng = new Rng(BrisaTec.Util.Rng.GetClockSeed());

        /// <summary>
        /// Tipsを出力するピッカー
        /// </summary>
        private Picker<LoadingTipData> Picker = new Picker<LoadingTipData>(GetWeight);

        /// <summary>
        /// ピッカーの出力が直近に出力されたものと重複した場合、
        /// 差し戻して更に取得を行うのに使用してもイイ最大回数。
        /// この回数出力しようとしてもダメだったら、
        /// 重複するかも知れないけど、取り出しを諦めて重複を許容して出力する。
        /// </summary>
        private int RetryMax = 100;

        /// <summary>
        /// 直近に出力されたTipsデータの最大要素数
        /// </summary>
        private int LastPicksMax = 10;
        /// <summary>
        /// 直近に出力されたTipsデータ
        /// 繰り返し同じ物が出力される事が無いように防止に使用する
        /// </summary>
        private List<LoadingTipData> LastPicks = new List<LoadingTipData>();

        /// <summary>
        /// ピッカーを初期化する
        /// </summary>
        /// <param name="pickerContext"></param>
        public void Initialize(ref SActivationContext pickerContext)
        {
            // 以前の初期化情報を削除
            Picker.Clear();

            // Only the picker is cleared above; LastPicks is kept, so tips shown before a
            // re-initialization are still avoided by Pick afterwards.
            var dataBase = MTSingleton<LoadingTipsDatabase>.Instance;

            // 登場しないTips情報を除外してTipsリストを登録する
            foreach (var data in dataBase.Tips)
            {
                // テキストが空のものは省く
                if (string.IsNullOrEmpty(data.StringKey)) { continue; }
                // A key whose localized text comes back empty is treated like a missing key, so a
                // tip without text for the current language is never registered.
                var text = Localization.Get(data.StringKey);
                if (string.IsNullOrEmpty(text)) { continue; }

                // 条件式(EvalCondition)が有効で、条件式を評価した値が
                // 0であれば出現条件を満たしていないので検討の余地なし
                if (data.EvalCondition != null)
                {
                    // このTipsを用いるかどうかの条件を評価
                    var cond = data.EvalCondition.Evaluate(ref pickerContext);
                    // 評価値がゼロであれば条件不受理
                    if (cond == 0)
                    {
                        // Only an exact zero rejects the tip; any other value, including a
                        // negative one, admits it, and a tip with no condition is always admitted.
                        continue;
                    }
                }
                // ピッカーへの登録
                Picker.Add(data);
            }
        }

        /// <summary>
        /// 設定に従ってTipsを取得する。
        /// </summary>
        /// <returns>Tipsのデータ。</returns>
        public LoadingTipData Pick()
        {
            // Stays null when nothing is registered; otherwise it ends up holding the last draw of
            // the retry loop.
            LoadingTipData data = null;

            // 重み付き分布で次のTipsを取得する
            if (Picker.Count > 0)
            {
                // 取得されたデータがリストに存在しなくなるまで繰り返す
                // RetryMax回繰り返しても重複を防いだデータが取得できない場合は、
                // 重複を了承して取得したデータを返すように実装してある
                for (int i = 0; i < RetryMax; i++)
                {
                    // Tipsデータを取得する
                    data = Picker.Pick(Rng);

                    // 取得されたデータがこれまでに使用されたモノではなく、
                    // 新規のTipsであった場合
                    if (!LastPicks.Contains(data))
                    {
                        // リストの最大要素数を超えていたらスタックの古い方から削除する
                        if (LastPicks.Count > LastPicksMax && LastPicks.Count > 0)
                        {
                            // Trimming starts only once the count exceeds LastPicksMax, so the
                            // history holds up to 11 tips: at 10 it grows to 11, and at 11 it
                            // drops the oldest and adds back to 11.
                            LastPicks.RemoveAt(0);
                        }
                        // スタックの最後に取得されたTipsのデータを追加する
                        LastPicks.Add(data);
                        // Only a non-duplicate pick is recorded in the history before being
                        // returned.
                        return data;
                    }
                }
            }

            // Reached with null when no tips are registered, or with a duplicate after RetryMax
            // failed draws, for example when 5 tips are registered and all 5 are in the history;
            // that duplicate is not added to LastPicks.
            return data;
        }

        /// <summary>
        /// Tipsの重みを取得する
        /// </summary>
        private static int GetWeight(LoadingTipData data)
        {
            // Weights are scaled by 10000 and truncated, so 0.25 gives 2500 and anything below
            // 0.0001 gives 0; a null entry gets weight 1.
            return null != data ? (int)(data.Weight * 10000.0f) : 1;
        }
    }
}
