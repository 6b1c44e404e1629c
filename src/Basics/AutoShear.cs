/*
 * Renders a subtree with a world matrix that shears geometry in proportion to its view depth, with
 * the strength set as a percentage. Amount is turned into the scalar amount in ValidateComponent2,
 * which then marks the node's ABS render nodes dirty. Each ABS rebuilds its world matrix in
 * Validate2 from the inherited world, view and projection. It installs that matrix in Setup and
 * removes it in Restore, while view and projection pass through unchanged. At 100 percent the
 * inherited world matrix is used as is.
 */
using System;
using System.Runtime.Serialization;

using SlimDX;
using Ventuz.Kernel;
using Ventuz.Kernel.CModel;
using Ventuz.Kernel.Gfx;
using Ventuz.Kernel.Sys;
using Ventuz.Kernel.IO;
using Ventuz.Kernel.Shapes;
using Ventuz.Kernel.Packaging;
using Sollemex.Kernel;
using Viewport = Ventuz.Kernel.Engine.Viewport;

namespace Sollemex.Basics
{
    [Ventuz.Kernel.MetaData]
    [KfNodeAttr]
    public class AutoShear : VSingleLinkable, ILocalTransformation
    {
        #region Fields (with implicit PropertyDescriptors)

        [VCategory("World")]
        [global::System.ComponentModel.DefaultValue(0f)]
        [Ventuz.Kernel.CModel.MinMax(-500f, 500f, 1.0f)]
        [Ventuz.Kernel.CModel.Percentage]
        public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }
        /// <summary>
        /// Input value in group Special0, kept in percent. It is converted to amount only during
        /// validation.
        /// </summary>
        protected VSingle _Amount;

        /// <summary>
        /// Amount divided by 100, so the range -500..500 maps to -5..5 and 100 maps to 1, the
        /// no-shear value.
        /// </summary>
        private float amount;

        #endregion

        #region Constructor / Serialization

        protected override BGroup InputGroups { get { return BGroup.Special0; } }

        public AutoShear(VSite site, string name)
            : base(site, name)
        {
            MetaDataHelper.Init();

            _Amount = new VSingle(BGroup.Special0, this, 0f);
        }

        /// <summary>
        /// Writes base state, then version 1, then _Amount; Deserialize must read them in the same
        /// order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Amount);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            MetaDataHelper.Init();

            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Amount = (VSingle)(deserializer.ReadObject());
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Runs only when Special0 is dirty. For example, Amount 50 gives amount 0.5.
            if ((groups & BGroup.Special0) != 0)
            {
                amount = (_Amount.Value / 100.0f);

                if (absNodes != null)
                {
                    // Marks the render nodes' local group and reverse nodes dirty, so the world
                    // matrix is rebuilt from the new amount.
                    absNodes.Invalidate(AbsGroup.Local0);
                    absNodes.InvalidateRevNodes();
                }
                groups |= BGroup.Upwards;
            }

            return groups;
        }

        #endregion

        #region AutoShear

        protected Matrix useMatrix = MatrixEx.Identity;

        /// <summary>
        /// Render-side node that owns the sheared world matrix and forwards view and projection
        /// queries to the inherited state.
        /// </summary>
        class ABS : AbsNode, IAbsWorld, IAbsView, IAbsProjection
        {
            AutoShear autoShear;
            Matrix world;

            public ABS(AutoShear autoShear)
                : base(autoShear)
            {
                this.autoShear = autoShear;
            }

            #region IAbsWorld Members

            Matrix IAbsWorld.WorldMatrix { get { return world; } }
            public Ventuz.Basics.GeoSystem GetGeoSystem { get { return World.GetGeoSystem; } }
            /// <summary>
            /// Loads the computed matrix, not the inherited one, as the device's model-to-world
            /// transform.
            /// </summary>
            void IAbsWorld.ApplyWorld(VDevice device) { device.GfxState.SetMs2Ws(ref world); }

            #endregion

            #region IAbsView Members

            public Matrix ViewMatrix { get { return View.ViewMatrix; } }
            public Vector3 ViewDirection { get { return View.ViewDirection; } }
            public Vector3 ViewPosition { get { return View.ViewPosition; } }
            public Matrix ViewOrigin { get { return View.ViewOrigin; } }
            void IAbsView.ApplyView(VDevice device, RenderSetupManipulator allowedSetup) { View.ApplyView(device, allowedSetup); }

            #endregion

            #region IAbsProjection Members

            public Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport) { return this.Projection.GetProjectionMatrix(device, allowedSetup, viewport); }
            void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup) { this.Projection.ApplyProjection(device, allowedSetup); }

            #endregion

            #region Setup/Restore

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Makes this node the current world for the subtree. Restore undoes it, so the two
                // calls must stay paired.
                device.VRS.World.Setup(this);

                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();
            }

            #endregion

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Skips the rebuild when nothing is dirty.
                if (InvalidGroups == 0) return;
                world = shear(device, autoShear.amount);
                InvalidateWorld();
            }

            Matrix shear(VDevice device, float amount)
            {
                // At amount 1 the shear below would leave the world matrix unchanged, so the
                // rebuild is skipped.
                if (amount == 1)
                    return World.WorldMatrix;

                Matrix WM = World.WorldMatrix;
                Matrix VM = View.ViewMatrix;
                Matrix PM = Projection.GetProjectionMatrix(device, RenderSetupManipulator.Projection, default(Viewport?));

                Matrix iPM = PM;
                Matrix iVM = VM;
                iPM.Invert();
                iVM.Invert();

                // SlimDX uses row vectors, so wsPVM maps model to view space and its fourth row
                // holds the origin's view-space position.
                Matrix wsPVM = WM * VM;
                Matrix wsPM = wsPVM * PM;
                // am, an and aw are the clip-space x, y and w of the model origin.
                float am = wsPM.M41;
                float an = wsPM.M42;
                float aw = wsPM.M44;

                // Scales the origin's view-space x and y by amount; at amount 0 the origin moves
                // onto the view axis.
                wsPVM.M41 *= amount;
                wsPVM.M42 *= amount;

                // M31 and M32 add an x and y offset proportional to view-space z. If clip w equals
                // view depth and M31 starts at zero, then at amount 0.5 the origin's halved
                // translation is topped up by this term. The origin stays put on screen, and
                // geometry at other depths is sheared.
                PM.M31 = ((1 - amount) * am) / aw;
                PM.M32 = ((1 - amount) * an) / aw;

                Matrix wsPVMPM = wsPVM * PM;

                // Undoing projection and view turns the sheared transform back into a world matrix
                // for the normal pipeline.
                return wsPVMPM * iPM * iVM;
            }
        }

        /// <summary>
        /// Reports identity while the node is inactive. Otherwise isIdentity is true only when
        /// amount is 1, and useMatrix is returned.
        /// </summary>
        public Matrix GetLocalMatrix(out bool isIdentity)
        {
            if (__inactive)
            {
                isIdentity = true;
                return SlimDX.Matrix.Identity;
            }
            else
            {
                isIdentity = amount == 1;
                return useMatrix;
            }
        }
        protected override AbsNodeBase CreateAbsNode() { return new ABS(this); }

        #endregion
    }
}
