/*
 * Describes the "BcfNavigationHelper" data set schema. The constructor calls InitSetup, which
 * attaches a NavigationUndoRepository as the data set's undo store and then declares two tables
 * and two relations through behavior items. BcfNavigation is keyed by a string Key and holds a row
 * view and a row only through weak references. BcfView is keyed by a Guid Id and carries an object
 * array of view state. Both relations cascade on both rules, so related navigation rows follow
 * changes to the row they relate to.
 */
using System;
using MelbeBex.BusinessModel;
using MelbeBex.BusinessModel.Behaviors;
using MelbeBex.BusinessModel.Design;

namespace MelbeBex.ViewModel.Forms.Navigation
{
    internal class BcfNavigationHelperDataSetSetup
        : BcfDataSetSetup
    {
        public BcfNavigationHelperDataSetSetup()
            : base("BcfNavigationHelper")
        {
            InitSetup(this);
        }

        private static void InitSetup(BcfNavigationHelperDataSetSetup dss)
        {
            // Registering this repository makes the data set's undo history capped and held in
            // memory.
            var ubi = new NavigationUndoRepository();
            dss.BehaviorItems.Add(ubi);

            // Navigation Table
            var ntsetup = dss.AddTable("BcfNavigation");
            // Key is the primary key, so it must be a non-null string, and it defaults to an empty
            // string when no value is given.
            var nkeysetup = ntsetup.AddColumn("Key");
            nkeysetup.BehaviorItems.Add(new BcfColumnValueSetter { CanSet = false });
            nkeysetup.BehaviorItems.Add(new BcfColumnType(typeof(string)));
            nkeysetup.BehaviorItems.Add(new BcfColumnTypeConstraint<string>());
            nkeysetup.BehaviorItems.Add(new BcfColumnNotNullConstraint());
            nkeysetup.BehaviorItems.Add(new BcfColumnDefaultValueSource<string> { Value = string.Empty });
            var nviewsetup = ntsetup.AddColumn("RowView");
            nviewsetup.BehaviorItems.Add(new BcfColumnValueSetter());
            // A WeakReference is stored so that a navigation entry does not keep its row view
            // alive for the garbage collector.
            nviewsetup.BehaviorItems.Add(new BcfColumnType(typeof(WeakReference<BcfRowView>)));
            nviewsetup.BehaviorItems.Add(new BcfColumnTypeConstraint<WeakReference<BcfRowView>>());
            var nrowsetup = ntsetup.AddColumn("Row");
            nrowsetup.BehaviorItems.Add(new BcfColumnValueSetter());
            // The row is held weakly for the same reason, so callers must handle a target that has
            // already been collected.
            nrowsetup.BehaviorItems.Add(new BcfColumnType(typeof(WeakReference<BcfRow>)));
            nrowsetup.BehaviorItems.Add(new BcfColumnTypeConstraint<WeakReference<BcfRow>>());
            ntsetup.BehaviorItems.Add(new BcfTablePrimaryKey(new string[] { "Key" }));

            // View Table
            var vtsetup = dss.AddTable("BcfView");
            var vidsetup = vtsetup.AddColumn("Id");
            vidsetup.BehaviorItems.Add(new BcfColumnValueSetter { CanSet = false });
            vidsetup.BehaviorItems.Add(new BcfColumnType(typeof(Guid)));
            vidsetup.BehaviorItems.Add(new BcfColumnTypeConstraint<Guid>());
            vidsetup.BehaviorItems.Add(new BcfColumnNotNullConstraint());
            // No Value is set here, unlike Key's default source, which sets Value to an empty
            // string.
            vidsetup.BehaviorItems.Add(new BcfColumnDefaultValueSource<Guid>());
            var viewstatesetup = vtsetup.AddColumn("ViewState");
            viewstatesetup.BehaviorItems.Add(new BcfColumnValueSetter());
            // ViewState is an untyped object array, so the shape of its elements is set only by
            // whoever writes and reads it.
            viewstatesetup.BehaviorItems.Add(new BcfColumnType(typeof(object[])));
            viewstatesetup.BehaviorItems.Add(new BcfColumnTypeConstraint<object[]>());
            vtsetup.BehaviorItems.Add(new BcfTablePrimaryKey(new string[] { "Id" }));

            // Relation
            dss.AddRelation("Sources", ntsetup, ntsetup, BcfRelationRule.Cascade, BcfRelationRule.Cascade);
            // Links BcfView to BcfNavigation rows, with cascade on both rules, as for Sources.
            dss.AddRelation("AllSources", vtsetup, ntsetup, BcfRelationRule.Cascade, BcfRelationRule.Cascade);
        }

    }
}
