using UnityEngine;

namespace ForagersGarden
{
    // The stage views of a sapling built from the carrot sapling.
    internal static class MushroomCrops
    {
        // Each of the plant's four stage views stops showing the carrot and gets a copy of the model,
        // scaled by scale, as its last child. The copy keeps the model's inactive parts inactive.
        internal static void SwapVisuals(Plant plant, GameObject model, float scale)
        {
            foreach (GameObject view in new[] { plant.m_healthy, plant.m_unhealthy, plant.m_healthyGrown, plant.m_unhealthyGrown })
            {
                if (view == null)
                {
                    continue;
                }
                for (int i = 0; i < view.transform.childCount; i++)
                {
                    view.transform.GetChild(i).gameObject.SetActive(false);
                }
                GameObject copy = Object.Instantiate(model, view.transform);
                copy.transform.localScale = model.transform.localScale * scale;
            }
        }
    }
}
