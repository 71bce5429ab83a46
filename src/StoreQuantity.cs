/*
 * A store quantity picker: Show stores the buy button, unit price and balance, resets the count to
 * 1, and wires a digits-only input field and two hold-to-repeat spinner buttons. Typed values pass
 * through valueChanged and spinner presses through updateSpinner; both cap Count at what the
 * balance can afford, then call updateButtons to refresh the buy button's price label and each
 * control's enabled state. Holding a spinner starts a coroutine whose stepping speeds up over
 * time, and releasing the button or reaching a limit stops it.
 */
using BrisaTec.Util;
using BrisaTec;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class StoreQuantity : XPanel
    {
        private ProxyButton BuyButton;
        public ProxyInputField Input;
        public ProxyButton SpinnerUp;
        public ProxyButton SpinnerDown;

        public int Count { get; set; }
        private int Price { get; set; }
        private int Balance { get; set; }

        public float SpinnerInitial = 2f;
        public float SpinnerAcceleration = 1f;

        public void Show(Currency currency, ProxyButton buyButton, int price, int balance)
        {
            BuyButton = buyButton;
            Price = price;
            Balance = balance;
            // Count starts at 1 even when the balance cannot cover one item; updateButtons then
            // leaves the buy button disabled.
            Count = 1;

            if(XDebug.Verify(Input != null))
            {
                Input.Text = "1";
                Input.Instance.InputField.keyboardType = TouchScreenKeyboardType.NumberPad;
                Input.Instance.InputField.caretColor = Color.white;
                Input.Instance.onValidateInput = validateInput;
                ProxyInputField.VerifySetValueChangedHandler(Input, valueChanged);

            }

            if(XDebug.Verify(SpinnerUp != null && SpinnerDown != null))
            {
                SpinnerUp.Instance.SetPointerDownAction(delegate { onSpinnerButtonDown(1); });
                SpinnerUp.Instance.SetPointerUpAction(delegate { onSpinnerButtonUp(1); });
                SpinnerDown.Instance.SetPointerDownAction(delegate { onSpinnerButtonDown(-1); });
                SpinnerDown.Instance.SetPointerUpAction(delegate { onSpinnerButtonUp(-1); });
            }

            updateButtons();
            Show(false);
        }

        private char validateInput(string text, int charIndex, char inchar)
        {
            if(inchar >= '0' && inchar <= '9')
            {
                return inchar;
            }
            // Returning '\0' makes the Unity input field drop the character, so only the digits 0
            // to 9 reach the text.
            return '\0';
        }

        private void valueChanged(string value)
        {
            if(XDebug.Verify(Input != null && BuyButton != null))
            {
                // Over two characters the text is replaced with "99" and the handler returns
                // without updating Count for the over-long text.
                if (value.Length > 2)
                {
                    Input.Instance.text = "99";
                    return;
                }

                int v;
                // Empty text fails to parse and becomes 0, so clearing the field sets Count to 0
                // and disables buying.
                if(!int.TryParse(Input.Text, out v))
                {
                    v = 0;
                }

                if(v * Price > Balance)
                {
                    // Example: Price 30, Balance 100, typed 5 gives 150 > 100, so v is clamped to
                    // 100 / 30 = 3 and the text is rewritten to "3" before returning.
                    v = XMath.Clamp(v, 0, Balance / Price);
                    if(v.ToString() != Input.Instance.text)
                    {
                        Input.Instance.text = v.ToString();
                        return;
                    }
                }
                Count = v;
                updateButtons();
            }
        }

        private void updateButtons()
        {
            // Buying is allowed only for a positive count whose total stays within the balance.
            ProxyButton.VerifySetButtonInteractable(BuyButton, Count > 0 && !(Price * Count > Balance));

            if(XDebug.Verify(BuyButton != null))
            {
                BuyButton.Text = Localization.GetFormattedNumber(Price * Count);
            }

            if (XDebug.Verify(SpinnerDown != null))
            {
                bool active = Count > 1;
                if (active && !SpinnerDown.Instance.Interactable)
                {
                    SpinnerDown.Instance.Interactable = true;
                }
                else if (!active && SpinnerDown.Instance.Interactable)
                {
                    // Disabling a spinner also stops any running repeat, so a held button halts at
                    // the limit.
                    stopSpinnerUpdate();
                    SpinnerDown.Instance.Interactable = false;
                }
            }

            if(XDebug.Verify(SpinnerUp != null))
            {
                // Enabled only if one more item is affordable; with Balance 100, Price 30, Count 3
                // only 10 remains, so it is disabled.
                bool active = (Balance - (Price * Count)) >= Price;
                if(active && !SpinnerUp.Instance.Interactable)
                {
                    SpinnerUp.Instance.Interactable = true;
                }
                else if(!active && SpinnerUp.Instance.Interactable)
                {
                    stopSpinnerUpdate();
                    SpinnerUp.Instance.Interactable = false;
                }
            }
        }

        private void updateSpinner(int delta)
        {
            if(delta < 0)
            {
                // total reset
                if(Count + delta < 1)
                {
                    // Clamps a decrease so Count bottoms out at 1: Count 5 with delta -8 becomes
                    // delta -4; a Count of 0 gives no change.
                    delta = Count > 0 ? -(Count - 1) : 0;
                }
            }
            else if(delta > 0)
            {
                if((Count + delta) * Price > Balance)
                {
                    if(XDebug.Verify(Price > 0))
                    {
                        int toSpend = Balance - (Count * Price);
                        // Example: Count 2, Price 30, Balance 100, delta 5: toSpend is 40, so
                        // delta becomes 1 and Count reaches 3.
                        delta = toSpend >= Price ? toSpend / Price : 0;
                    }
                }
            }
            
            if(delta != 0)
            {
                Count += delta;
                if(XDebug.Verify(Input != null))
                {
                    Input.Text = Count.ToString();
                }
                updateButtons();
            }
        }

        private System.Collections.IEnumerator spinnerUpdate(int delta)
        {
            while(true)
            {
                float dt = Time.time - spinnerLast;
                // dt is measured from the last step, not the last frame, so amount grows until at
                // least one whole unit is due; the fraction is truncated by the int cast.
                float amount = spinnerVelocity * dt;
                if(amount >= 1f)
                {
                    updateSpinner((int)amount * delta);
                    spinnerLast = Time.time;
                }
                // Because dt keeps accumulating between steps, velocity rises faster the longer no
                // step is taken.
                spinnerVelocity += dt * SpinnerAcceleration;
                yield return null;
            }
        }

        private float spinnerLast;
        private float spinnerVelocity;
        private Coroutine spinnerCoroutine;

        private void stopSpinnerUpdate()
        {
            this.SafeStopCoroutine(ref spinnerCoroutine);
        }

        private void onSpinnerButtonDown(int delta)
        {
            spinnerLast = Time.time;
            spinnerVelocity = SpinnerInitial;

            // Any earlier repeat is stopped, one step is applied at once, and repeating then
            // starts from the reset timing.
            stopSpinnerUpdate();
            updateSpinner(delta);
            this.SafeStartSingleCoroutine(ref spinnerCoroutine, spinnerUpdate(delta));
            
        }

        private void onSpinnerButtonUp(int delta)
        {
            stopSpinnerUpdate();
        }

 
    }
}
