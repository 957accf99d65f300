using UnityEngine;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Picks one dance out of <see cref="count"/> every time the state is
    /// entered, by writing a random index into an Animator float parameter.
    /// An Animator state holds exactly one clip, so "many dances" means many
    /// states selected by transitions on that parameter.
    /// </summary>
    public class RandomDance : StateMachineBehaviour
    {
        [SerializeField] private string parameter = "DanceIndex";
        [SerializeField, Min(1)] private int count = 4;

        /// <summary>
        /// Runs on each entry into the state, so every play rolls a new index; it is a whole number
        /// stored in a float.
        /// </summary>
        public override void OnStateEnter(
            Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // Random.Range(int) is inclusive-exclusive, so this covers 0..count-1.
            animator.SetFloat(parameter, Random.Range(0, Mathf.Max(1, count)));
        }
    }
}
