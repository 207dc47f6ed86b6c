/*
 * Builds the debt listing for insured patients by running BKCongNoBN against the shared rptFees
 * field, first with both card kinds. If the form is TatCa and the card setting reads BH1 after
 * that call, a BH2 pass runs and its rptcongno rows are merged into the first result by mabn and
 * soid, with balances recomputed. Last, visits whose rptcongnochitiet slips net to zero have small
 * leftover balances cleared.
 */
using System;
using System.Data;
using System.Linq;
using OTH.Common;
using LibraryApp;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// Stores the cast entity in the rptFees field, so BKCongNoBN sees the card setting changed
        /// below. An entity of any other type throws InvalidCastException.
        /// </summary>
        public DataSet BKCongNoBN2BHYT(IEntity entity)
        {
            rptFees = (DataAccessV2.RptFees)entity;
            DataSet ds2 = new DataSet();
            {
                // The first pass takes both card kinds, so it already holds the second card's
                // amounts (and, for TatCa, every outpatient line again in a BH2 pass). A second
                // pass with BH2 is merged in only after a first pass that took BH1 alone.
                rptFees.CongNoBN.vTheBHYTThu2 = CongNoBN.v_TheBHYTThu2.CaHai;
                ds2 = BKCongNoBN(rptFees);
                if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.TatCa && rptFees.CongNoBN.vTheBHYTThu2 == CongNoBN.v_TheBHYTThu2.BH1)
                {
                    DataSet ds3 = new DataSet();
                    rptFees.CongNoBN.vTheBHYTThu2 = CongNoBN.v_TheBHYTThu2.BH2;
                    ds3 = BKCongNoBN(rptFees);
                    if (!(ds2.Tables["rptcongno"] == null || ds2.Tables["rptcongno"].Rows.Count == 0))
                    {
                        if (!(ds3.Tables["rptcongno"] == null || ds3.Tables["rptcongno"].Rows.Count == 0))
                        {
                            foreach (DataRow dr2 in ds3.Tables["rptcongno"].Rows)
                            {
                                // The filter quotes mabn and soid into string literals. The
                                // matched first-pass rows are updated in place.
                                DataRow[] drArr = ds2.Tables["rptcongno"].Select("mabn = '" + dr2["mabn"] + "' AND soid = '" + dr2["soid"] + "'");
                                if (drArr != null && drArr.Length > 0)
                                {
                                    for (int i = 0; i < drArr.Length; i++)
                                    {
                                        
                                            // Only a positive BH2 patient share is added. A zero
                                            // or negative share leaves the matched row unchanged.
                                            if (dr2["bntra"].ToDecimal() > 0)
                                            {
                                                drArr[i]["bntra"] = drArr[i]["bntra"].ToDecimal() + dr2["bntra"].ToDecimal();
        
                                                decimal tamung = drArr[i]["tamung"].ToDecimal();
                                                decimal thucthu = drArr[i]["thucthu"].ToDecimal();
                                                decimal hoanung = drArr[i]["hoanung"].ToDecimal();
                                                decimal bntra = drArr[i]["bntra"].ToDecimal();
                                                decimal mg = drArr[i]["miengiam"].ToDecimal();
                                                decimal tt = drArr[i]["thatthu"].ToDecimal();
                                                // Paid is tamung + thucthu - hoanung and owed is
                                                // bntra - miengiam - thatthu. For example, paid 500
                                                // against owed 700 - 50 - 0 = 650 gives conno 150
                                                // and condu 0. Both values are clamped at zero, so
                                                // at most one is positive.
                                                drArr[i]["condu"] = (tamung + thucthu - hoanung - (bntra - mg - tt)) > 0 ? (tamung + thucthu - hoanung - (bntra - mg - tt)) : 0;
                                                drArr[i]["conno"] = (bntra - mg - tt - (tamung + thucthu - hoanung)) > 0 ? (bntra - mg - tt - (tamung + thucthu - hoanung)) : 0;
                                             }
                                        
                                     }
        					    }
                                else
                                {
                                    // A visit found only in the BH2 pass is copied over whole.
                                    ds2.Tables["rptcongno"].ImportRow(dr2);
                                }
                                ds2.AcceptChanges();
                            }
                        }
                    }
                    else
                    {
                        // When the first pass has no summary rows, the BH2 result replaces it
                        // entirely.
                        ds2 = ds3;
                    }
                }

                if(ds2.IsNotNull() && ds2.Tables.Count >0
                    && ds2.Tables.Contains("rptcongnochitiet") && ds2.Tables.Contains("rptcongno")
                  && ds2.Tables["rptcongnochitiet"].IsRowCountGreater0() && ds2.Tables["rptcongno"].IsRowCountGreater0())
                {
                    // Keys join mabn and soid with no separator. A group is kept only if its Phiếu
                    // tạm ứng total, minus its Phiếu chi total, minus its Phiếu thu total equals
                    // exactly zero, for example 1,000,000 - 200,000 - 800,000.
                    var dicChiTiet = ds2.Tables["rptcongnochitiet"].AsEnumerable().GroupBy(r => r["mabn"].toVString()+r["soid"].toVString())
                    .Where(grp => grp.Where(r => r["loai"].toVString().forceEqual("Phiếu tạm ứng")).Sum(r => r["thucthu"].ToDecimal())
                              - grp.Where(r => r["loai"].toVString().forceEqual("Phiếu chi")).Sum(r => r["thucthu"].ToDecimal())
                              - grp.Where(r => r["loai"].toVString().forceEqual("Phiếu thu")).Sum(r => r["thucthu"].ToDecimal()) == 0)
                     .ToDictionary(grp => grp.Key, grp => grp.ToList());
                    if (dicChiTiet.Any())
                    {
                        // A summary row is cleared only if the absolute value of conno plus condu
                        // is under 100 and its visit has a kept group. Its bntra is then reset to
                        // that group's Phiếu thu total.
                        ds2.Tables["rptcongno"].AsEnumerable().Where(r => (r["conno"].toDecimal()+ r["condu"].toDecimal()).toAbs() < 100 && dicChiTiet.ContainsKey(r["mabn"].toVString()+r["soid"].toVString()))
                            .ForEachIfNotNull(r =>
                            {
                                r["conno"] = 0.toDecimal();
                                r["condu"] = 0.toDecimal();
                                r["bntra"] = dicChiTiet[r["mabn"].toVString()+r["soid"].toVString()].Where(r1=>r1["loai"].toVString().forceEqual("Phiếu thu")).Sum(r1 => r1["thucthu"].toDecimal());
                            });
                        ds2.AcceptChanges();
                    }

                }

                return ds2;
            }
        }
    }
}
