using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PrisaDex.ModMenu
{
    // Runs an action when its control is clicked or submitted. The Button beside it gives only
    // selection and colours and has no listener of its own.
    internal sealed class ModMenuPress : MonoBehaviour, IPointerClickHandler, ISubmitHandler
    {
        internal Action Pressed;

        public void OnPointerClick(PointerEventData eventData)
        {
            Press();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            Press();
        }

        private void Press()
        {
            if (Pressed != null)
            {
                Pressed();
            }
        }
    }
}
