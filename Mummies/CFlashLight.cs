/*
 * Positions an optional scene light and a flashlight model from a given position and rotation each
 * frame. Both are placed through fixed local offsets, built as translations at construction,
 * multiplied by a world matrix made from the look direction. PointingDown replaces the pitch with
 * a fixed 30 degrees, and Release removes the model from the scene.
 */
using Engine;
using Engine.Graphics;
using Engine.Physics;
using XnaMatrix = Microsoft.Xna.Framework.Matrix;
using XnaVector2 = Microsoft.Xna.Framework.Vector2;
using XnaVector3 = Microsoft.Xna.Framework.Vector3;

namespace Mummies
{
    public class CFlashLight
    {
        #region Fields
        private ILight mLight;
        private XnaMatrix mLightTransform;
        private XnaVector3 mDirection;
        private float mRadius;
        private IModel mModel;
        private XnaMatrix mModelTransform;
        #endregion

        #region Properties
        public bool PointingDown
        {
            get;
            set;
        }
        #endregion

        #region Init/shutdown
        public CFlashLight(string lightName, string modelName, 
            TVector3 modelPosition, TVector3 lightPosition)
        {
            // The light is optional: with an empty name, or when the scene has no light of that
            // name, the light is skipped and Radius is 0.
            if (!string.IsNullOrEmpty(lightName))
            {
                mLight = Engine.Graphics.API.SceneManager.GetLight(lightName);
            }
            mDirection = XnaVector3.UnitZ;
            mLightTransform = XnaMatrix.CreateTranslation(lightPosition.ToXnaVector3());
            // The radius is read once here, so later changes to the light's radius do not show up
            // in Radius.
            mRadius = (mLight != null) ? mLight.Radius : 0f;

            mModel = Engine.Graphics.API.SceneManager.CreateModel(modelName);
            mModelTransform = XnaMatrix.CreateTranslation(modelPosition.ToXnaVector3());

            PointingDown = false;
        }

        public void Release()
        {
            mLight = null;

            if (mModel != null)
            {
                Engine.Graphics.API.SceneManager.RemoveModel(mModel);
            }
            mModel = null;
        }
        #endregion

        #region Methods
        public float Radius
        {
            get { return mRadius; }
        }

        public void Update(TTime elapsed, TVector3 position, TAngle3 rotation)
        {
            XnaVector3 pos = position.ToXnaVector3();
            TAngle3 lookAngles = rotation;
            if (PointingDown)
            {
                // Pointing down keeps the yaw of the rotation but swaps the pitch for a fixed 30
                // degrees.
                lookAngles.Pitch = new TAngle(30f, TAngle.EUnits.Degrees);
            }
            XnaVector3 forward = lookAngles.LookAtVector.ToXnaVector3();
            mDirection = forward;
            XnaMatrix world = XnaMatrix.CreateWorld(pos, forward, XnaVector3.UnitY);

            if (mLight != null)
            {
                // The local offset comes first in the product, so the offset is applied in the
                // flashlight's own frame and then moved by the world matrix.
                mLight.Transform = mLightTransform * world;
            }

            if (mModel != null)
            {
                mModel.Transform = mModelTransform * world;
                mModel.ApplyTransforms();
            }
        }

        public void HideModel()
        {
            if (mModel != null)
            {
                mModel.Visible = false;
            }
        }
        #endregion
    }
}
