/*
 * Marks or unmarks rows of current.chungtu by setting dathu to 1 (the Update family) or back to 0
 * (the Delete family), always restricted to rows with xoa = 0 and the entity's makh. Each method
 * casts the IEntity to the ChungTuThuoc entity. It then builds its WHERE clause from fixed SQL
 * fragments chosen by taikham, iNoiTru or a configuration value, and binds the values as named
 * parameters. Overloads without a transaction argument begin, commit and roll back their own
 * transaction on the shared conn. Most overloads that take a transaction only execute inside it
 * and leave commit or rollback to the caller. The trans, cmd and chungtuthuoc fields are
 * overwritten on every call before they are read.
 */
using System;
using Npgsql;
using System.Data;
using System.Data.SqlClient;
using OTH.Adapter;

using OTH.Entity;
using OTH.Common;
using HosFees.DataAccess.Entities;

namespace HosFees.DataAccess.Adapters
{
    public class ChungTuThuoc
    {
        /// <summary>
        /// Taken from the shared application connection when the adapter is created. The
        /// self-transaction overloads call BeginTransaction on it directly, so it must already be
        /// open. Npgsql allows one active transaction per connection, so they cannot run while
        /// another transaction is open on it.
        /// </summary>
        private NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        /// <summary>
        /// Holds the transaction opened by the overloads that manage their own; overloads that
        /// receive a transaction never assign it.
        /// </summary>
        private NpgsqlTransaction trans;
        /// <summary>
        /// Reused only by UpdateNoi and DeleteNoi, which build their command by hand instead of
        /// going through NpgsqlHelper.
        /// </summary>
        private NpgsqlCommand cmd;
        /// <summary>
        /// Last entity passed in; the cast in each method throws InvalidCastException if the
        /// IEntity is some other type.
        /// </summary>
        private HosFees.DataAccess.Entities.ChungTuThuoc chungtuthuoc;

        /// <summary>
        /// Sets dathu = 1 on 'xbb' rows of the entity's makh in a transaction opened and finished
        /// here; unlike the overloads with a transaction argument, it does not filter on mabn.
        /// </summary>
        public void Update(IEntity entity, int  taikham)
        {
            trans = conn.BeginTransaction();
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            String loaidieukien = "";

            // taikham == 1 widens the match to every row dated up to Ngayhd; any other value, such
            // as 0, narrows it to rows with exactly that ngayhd and the entity's thangkt.
            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                loaidieukien = "  AND ngayhd = :ngayhd   AND thangkt = :thangkt ";
            }

            // The placeholder :makb receives Makh; the fragments are fixed strings, so only the
            // bound values vary between calls.
            String CmdText = @" UPDATE current.chungtu  SET dathu = 1  WHERE makh = :makb " +
                " AND loaixn = 'xbb' " + loaidieukien + " AND xoa = 0 ";

            // thangkt is bound even when the taikham == 1 branch leaves it out of the SQL.
            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                // Commit runs only after the UPDATE returns; only NpgsqlException is caught, so
                // the rollback below runs only for that exception type.
                NpgsqlHelper.ExecuteNonQuery(trans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                // Rolling back before rethrowing leaves the shared connection with no open
                // transaction when the exception propagates.
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Same filter as the self-transaction Update plus mabn, run inside the caller's pTrans;
        /// nothing is committed here, so the caller decides whether the change stays.
        /// </summary>
        public void Update(IEntity entity, int taikham, NpgsqlTransaction pTrans)
        {
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            String loaidieukien = "";

            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                loaidieukien = "  AND ngayhd = :ngayhd   AND thangkt = :thangkt ";
            }

            String CmdText = @" UPDATE current.chungtu  SET dathu = 1  WHERE makh = :makb and mabn = :mabn " +
                " AND loaixn = 'xbb' " + loaidieukien + " AND xoa = 0 ";

            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "mabn", chungtuthuoc.Mabn },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                NpgsqlHelper.ExecuteNonQuery(pTrans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
            }
            catch (NpgsqlException ex)
            {
                // Rethrown without touching pTrans, leaving the rollback decision to the caller.
                throw ex;
            }
        }

        /// <summary>
        /// Extends the mabn-scoped update with a noitru condition and, depending on configuration,
        /// a toatutruc condition, inside the caller's transaction.
        /// </summary>
        public void Update(IEntity entity, int taikham, int iNoiTru, NpgsqlTransaction pTrans)
        {
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            String loaidieukien = "";

            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                loaidieukien = "  AND ngayhd = :ngayhd   AND thangkt = :thangkt ";
            }

            String sNoiTru = "";
            // Only 0 selects noitru = 0; every other value, such as 2 or -1, selects noitru = 1.
            if (iNoiTru == 0)
                sNoiTru = " AND noitru = 0 ";
            else
                sNoiTru = " AND noitru = 1 ";

            String sNhaThuocTruc = "";
            // The setting is read on every call; only the exact string "1" adds toatutruc = 1, and
            // any other returned value leaves the condition out.
            if (LibraryApp.ClsThamSo.GetThamSo("vptutrucnhathuoc") == "1")
            {
                sNhaThuocTruc = " and toatutruc = 1 ";
            }


            // With taikham 0, iNoiTru 1 and the setting on, the WHERE clause reads makh, mabn,
            // loaixn 'xbb', ngayhd = :ngayhd AND thangkt = :thangkt, noitru = 1, toatutruc = 1 and
            // xoa = 0.
            String CmdText = @" UPDATE current.chungtu  SET dathu = 1  WHERE makh = :makb and mabn = :mabn " +
                " AND loaixn = 'xbb' " + loaidieukien + sNoiTru + sNhaThuocTruc + " AND xoa = 0 ";

            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "mabn", chungtuthuoc.Mabn },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                NpgsqlHelper.ExecuteNonQuery(pTrans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Counterpart of the first Update with the same transaction handling, but matching loaixn
        /// 'xbl' rows.
        /// </summary>
        public void UpdateBanLe(IEntity entity, int taikham)
        {
            trans = conn.BeginTransaction();
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            String loaidieukien = "";

            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                // Casting both sides to date matches any row on the same calendar day as Ngayhd
                // whatever its time of day, whereas the taikham == 1 branch compares the full
                // values.
                loaidieukien = "  AND ngayhd::date = CAST(:ngayhd AS date)   AND thangkt = :thangkt ";
            }

            String CmdText = @" UPDATE current.chungtu  SET dathu = 1  WHERE makh = :makb " +
                " AND loaixn = 'xbl' " + loaidieukien + " AND xoa = 0 ";

            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                NpgsqlHelper.ExecuteNonQuery(trans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Runs inside pTrans and, unlike the self-transaction UpdateBanLe, also requires noitru =
        /// 0; it has no mabn condition.
        /// </summary>
        public void UpdateBanLe(IEntity entity, int taikham, NpgsqlTransaction pTrans)
        {
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            String loaidieukien = "";

            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                loaidieukien = "  AND ngayhd::date = CAST(:ngayhd AS date)   AND thangkt = :thangkt ";
            }

            String CmdText = @" UPDATE current.chungtu  SET dathu = 1  WHERE makh = :makb " +
                " AND loaixn = 'xbl' " + loaidieukien + " AND noitru = 0  AND xoa = 0 ";

            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                NpgsqlHelper.ExecuteNonQuery(pTrans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Marks every row of the makh dated on or before ngaylv whatever its loaixn, in its own
        /// transaction.
        /// </summary>
        public void UpdateNoi(IEntity entity, DateTime ngaylv)
        {
            trans = conn.BeginTransaction();
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            String CmdText = @" UPDATE current.chungtu  SET dathu = 1  WHERE makh = :makb " +
                " AND ngayhd <= :ngaylv  AND xoa = 0 ";

            // Built directly on conn with explicit parameter types: makb as varchar and ngaylv as
            // date, so only the date part of ngaylv is compared.
            cmd = new NpgsqlCommand(CmdText, conn);
            cmd.Transaction = trans;

            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtuthuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Like the self-transaction UpdateNoi but also limited to the entity's mabn, and run
        /// inside the caller's pTrans without committing.
        /// </summary>
        public void UpdateNoi(IEntity entity, DateTime ngaylv, NpgsqlTransaction pTrans)
        {
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            String CmdText = @" UPDATE current.chungtu  SET dathu = 1  WHERE makh = :makb and mabn = :mabn " +
                " AND ngayhd <= :ngaylv  AND xoa = 0 ";

            cmd = new NpgsqlCommand(CmdText, conn);
            cmd.Transaction = pTrans;


            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtuthuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtuthuoc.Mabn;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Reverses the 'xbb' marking by setting dathu back to 0, in its own transaction.
        /// </summary>
        public void Delete(IEntity entity, int taikham)
        {
            trans = conn.BeginTransaction();
            String loaidieukien = "";
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            // The branches differ from Update here: taikham == 1 filters on ngayhd <= :ngayhd,
            // while any other value filters on mabn with no date condition, clearing every 'xbb'
            // row of that makh and mabn.
            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                loaidieukien = " AND mabn = :mabn ";
            }

            String CmdText = @" UPDATE current.chungtu  SET dathu = 0  WHERE makh = :makb " + loaidieukien +
                " AND loaixn = 'xbb'  AND xoa = 0 ";

            // All four values are bound although each branch references only two of them besides
            // nothing else: makb with ngayhd, or makb with mabn.
            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "mabn", chungtuthuoc.Mabn},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                NpgsqlHelper.ExecuteNonQuery(trans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Inside pTrans, clears dathu for the entity's makh and mabn using the same taikham date
        /// rules as Update.
        /// </summary>
        public void Delete(IEntity entity, int taikham, NpgsqlTransaction pTrans)
        {
            String loaidieukien = "";
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                loaidieukien = "  AND ngayhd = :ngayhd   AND thangkt = :thangkt ";
            }

            String CmdText = @" UPDATE current.chungtu  SET dathu = 0  WHERE makh = :makb" +
                " and mabn = :mabn " + loaidieukien +
                " AND loaixn = 'xbb'  AND xoa = 0 ";

            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "mabn", chungtuthuoc.Mabn },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                NpgsqlHelper.ExecuteNonQuery(pTrans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Unlike the other caller-transaction Delete, this one has no mabn condition, so it clears
        /// matching 'xbb' rows for every mabn under the makh; it also has no toatutruc option,
        /// unlike the matching Update.
        /// </summary>
        public void Delete(IEntity entity, int taikham, int iNoiTru, NpgsqlTransaction pTrans)
        {
            String loaidieukien = "";
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                loaidieukien = "  AND ngayhd = :ngayhd   AND thangkt = :thangkt ";
            }

            String sNoiTru = "";
            // As in the matching Update, only iNoiTru == 0 selects noitru = 0.
            if (iNoiTru == 0)
                sNoiTru = " AND noitru = 0 ";
            else
                sNoiTru = " AND noitru = 1 ";


            String CmdText = @" UPDATE current.chungtu  SET dathu = 0  WHERE makh = :makb " + loaidieukien +
                " AND loaixn = 'xbb' " + sNoiTru + " AND xoa = 0 ";

            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                NpgsqlHelper.ExecuteNonQuery(pTrans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Clears dathu on 'xbl' rows in its own transaction, using the same calendar-day match as
        /// UpdateBanLe.
        /// </summary>
        public void DeleteBanLe(IEntity entity, int taikham)
        {
            trans = conn.BeginTransaction();
            String loaidieukien = "";
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                loaidieukien = "  AND ngayhd::date = CAST(:ngayhd AS date)   AND thangkt = :thangkt ";
            }

            String CmdText = @" UPDATE current.chungtu  SET dathu = 0  WHERE makh = :makb " + loaidieukien +
                " AND loaixn = 'xbl'  AND xoa = 0 ";

            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                NpgsqlHelper.ExecuteNonQuery(trans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Caller-transaction version of DeleteBanLe; it adds no noitru condition, so it can clear
        /// rows that UpdateBanLe with a transaction argument would not have marked.
        /// </summary>
        public void DeleteBanLe(IEntity entity, int taikham, NpgsqlTransaction pTrans)
        {
            String loaidieukien = "";
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            if (taikham == 1)
            {
                loaidieukien = " AND ngayhd <= :ngayhd ";
            }
            else
            {
                loaidieukien = "  AND ngayhd::date = CAST(:ngayhd AS date)   AND thangkt = :thangkt ";
            }

            String CmdText = @" UPDATE current.chungtu  SET dathu = 0  WHERE makh = :makb " + loaidieukien +
                " AND loaixn = 'xbl'  AND xoa = 0 ";

            Object[,] val = {
                                { "makb", chungtuthuoc.Makh },
                                { "ngayhd", chungtuthuoc.Ngayhd},
                                { "thangkt", chungtuthuoc.Thangkt}
                            };
            try
            {
                NpgsqlHelper.ExecuteNonQuery(pTrans, System.Data.CommandType.Text, CmdText, CreateParameters.ParamArray(val));
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Clears dathu on every row of the makh dated on or before ngaylv regardless of loaixn, in
        /// its own transaction.
        /// </summary>
        public void DeleteNoi(IEntity entity, DateTime ngaylv)
        {
            trans = conn.BeginTransaction();
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            String CmdText = @" UPDATE current.chungtu  SET dathu = 0  WHERE makh = :makb " +
                " AND ngayhd <= :ngaylv  AND xoa = 0 ";

            cmd = new NpgsqlCommand(CmdText, conn);
            cmd.Transaction = trans;

            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtuthuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Adds the mabn condition and runs the command on the caller's transs.
        /// </summary>
        public void DeleteNoi(IEntity entity, DateTime ngaylv, NpgsqlTransaction transs)
        {
            chungtuthuoc = (HosFees.DataAccess.Entities.ChungTuThuoc)entity;

            String CmdText = @" UPDATE current.chungtu  SET dathu = 0  WHERE makh = :makb" +
                " and mabn = :mabn " +
                " AND ngayhd <= :ngaylv  AND xoa = 0 ";

            cmd = new NpgsqlCommand(CmdText, conn);
            cmd.Transaction = transs;

            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtuthuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtuthuoc.Mabn;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                // Unlike the other caller-transaction overloads, this one rolls transs back before
                // rethrowing, so the caller's whole transaction, including earlier work done in
                // it, is undone.
                transs.Rollback();
                throw ex;
            }
        }
    }
}
