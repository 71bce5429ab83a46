/*
 * Offers to turn a player's surplus card copies, those above each card's rarity cap, into essence.
 * Show sets the Crafting modal state with a callback that hides the panel, shows placeholder dots
 * that Update animates, and starts retrieveUnmakeInfo. That coroutine computes the card and
 * essence totals locally in standalone mode, or sends an AutoUnmake request with charge set to
 * true and waits for the reply, then enables OK. OK runs autoUnmakeClient, which sends the request
 * with charge set to false, applies the returned essence and card counts to the client and UI
 * collections, plays unmake effects toward the top bar essence icon and finally clears the modal
 * state.
 */
using System ;
using System.Collections ;
using System.Collections.Generic ;

using UnityEngine ;
using UnityEngine.UI ;
using UnityEngine.Events ;

using BrisaTec ;
using BrisaTec.Util ;
using BrisaTec.Ccg ;


namespace BrisaTec.Ccg
{
    //=================================================================================================================
    public class AutoUnmakePanel : XPanel
    //=================================================================================================================
    {
        public Text CardCount ;
        public Text Essence ;

        public ProxyButton OKButton ;

        public ProxyButton CancelButton ;

        /// <summary>
        /// Seconds waited after each card that gets an unmake effect, which spaces the effects out.
        /// </summary>
        public float PerTime = 0.1f ;
        /// <summary>
        /// Cap on effects for cards outside the visible collection area; cards past the cap are
        /// updated without an effect.
        /// </summary>
        public int MaxOffScreenFx = 20 ;

                                                            private CardCollectionUi collection ;
                                                            /// <summary>
                                                            /// Coroutine handles passed by reference to the
                                                            /// MonoBehaviourUtil helpers; Hide stops only
                                                            /// retrieveInfo, not unmakeCoroutine.
                                                            /// </summary>
                                                            private Coroutine        retrieveInfo ;
                                                            private Coroutine        unmakeCoroutine ;
                                                            /// <summary>
                                                            /// Time of the last dot animation step, used by
                                                            /// Update to step at most once per second.
                                                            /// </summary>
                                                            private float            lastUpdate ;

        //=============================================================================================================
        public void Show( CardCollectionUi collection, bool immediate = false )
        //=============================================================================================================
        {
            if( !XDebug.Verify( collection != null ) ) { return ; }

            this.collection = collection ;
            if( XDebug.Verify( CardCount != null ) )
            {
                // "..." is both the loading placeholder and the first state of the dot animation
                // in Update.
                CardCount.text = "...";
            }
            if( XDebug.Verify( Essence != null ) )
            {
                Essence.text = "...";
            }

            // OK stays disabled until retrieveUnmakeInfo has the totals and attaches its click
            // handler.
            ProxyButton.VerifySetButtonInteractable( OKButton,     false ) ;
            ProxyButton.VerifySetButtonClickHandler( CancelButton, clickCancel ) ;
            ProxyButton.VerifySetButtonInteractable( CancelButton, true ) ;

            this.collection = collection ;

            // Registers the Crafting modal state with a callback that hides this panel; every exit
            // path ends by clearing this state.
            ModalStates.Instance.Set( ModalState.Crafting, null, () => Hide( false ) );
            base.Show( immediate ) ;

            MonoBehaviourUtil.SafeStartSingleCoroutine( this, ref retrieveInfo, retrieveUnmakeInfo() );
        }
        //=============================================================================================================
        public void Update()
        //=============================================================================================================
        {
            // Steps the placeholder once per second through "...", ".", "..", "...". Once real
            // numbers replace the text none of the branches match, so the labels stay as they are.
            if( Time.time - lastUpdate < 1 ) { return ; }

            if( XDebug.Verify( CardCount != null && Essence != null ) )
            {
                                                   if( CardCount.text == "..." )
                                                   {
                                                       CardCount.text = "." ;
                                                       Essence.text = "." ;
                                                   }
                                                   else if( CardCount.text == ".." )
                                                   {
                                                       CardCount.text = "..." ;
                                                       Essence.text = "..." ;
                                                   }
                                                   else if( CardCount.text == "." )
                                                   {
                                                       CardCount.text = ".." ;
                                                       Essence.text = ".." ;
                                                   }
            }

            lastUpdate = Time.time ;
        }
        //=============================================================================================================
        public override void Hide( bool immediate = false )
        //=============================================================================================================
        {
            // Stops a pending info request so it cannot fill the labels or enable OK after the
            // panel closes.
            MonoBehaviourUtil.SafeStopCoroutine( this, ref retrieveInfo ) ;

            base.Hide( immediate ) ;

            // Undoes the top bar lock set by autoUnmakeClient; the collection refresh uses ?.
            // because collection is null if Show never ran.
            SceneSingleton< TopBar >.Instance.SetInteractable( true ) ;
                                     collection?.UpdateCardCount( null ) ;
        }

        //=============================================================================================================
        private IEnumerator retrieveUnmakeInfo()
        //=============================================================================================================
        {
            int cards = 0 ;
            int essence = 0 ;
            // Standalone mode computes the totals from the local collection with no server round
            // trip.
            if( GlobalSingleton< ClientController >.Instance.IsStandAlone )
            {
                getValues( out cards, out essence ) ;
            }
            else
            {
                bool gotResponse = false ;

                // Any reply ends the wait, but counts are only read from an AutoUnmake message;
                // any other reply leaves both totals at zero.
                ulong tok = GlobalSingleton< ClientController >.Instance.RegisterMessageHandler( this, (umsg, context) =>
                                                                                                        {
                                                                                                            if( umsg.EMessage == EMessage.AutoUnmake )
                                                                                                            {
                                                                                                                AutoUnmake_FeCl data = umsg as AutoUnmake_FeCl ;
                                                                                                                if( XDebug.Verify( data != null ) )
                                                                                                                {
                                                                                                                    cards   = data.Count ;
                                                                                                                    essence = data.Essence ;
                                                                                                                }
                                                                                                            }
                                                                                                            gotResponse = true ;
                                                                                                       } ) ;
                GlobalSingleton< ClientController >.Instance.Send( new AutoUnmake_ClFe( tok, charge:true ) ) ;
                yield return new WaitUntil( () => gotResponse ) ;

                // With nothing to unmake the modal state is cleared and OK is never enabled; this
                // check runs only on the server path.
                if( cards == 0 )
                {
                    ModalStates.Instance.Clear( ModalState.Crafting ) ;
                    yield break ;
                }
            }

            if( XDebug.Verify( CardCount != null ) ) { CardCount.text = cards   .ToString() ; }
            if( XDebug.Verify( Essence   != null ) ) { Essence  .text = Localization.GetFormattedNumber( essence ) ; }

            // The handler is attached only now, so OK cannot start the unmake before the totals
            // are known.
            ProxyButton.VerifySetButtonClickHandler( OKButton, clickOk ) ;
            ProxyButton.VerifySetButtonInteractable( OKButton, true ) ;

            yield return null ;
        }
        //=============================================================================================================
        private void clickCancel()
        //=============================================================================================================
        {
            ModalStates.Instance.Clear( ModalState.Crafting ) ;
        }
        //=============================================================================================================
        private void clickOk()
        //=============================================================================================================
        {
            MonoBehaviourUtil.SafeStartSingleCoroutine( this, ref unmakeCoroutine, autoUnmakeClient() ) ;
        }
        //=============================================================================================================
        private IEnumerator autoUnmakeClient()
        //=============================================================================================================
        {
            if( !XDebug.Verify( collection != null ) ) { yield break ; }

            // Both buttons and the top bar are locked so the request cannot be sent twice or the
            // panel left while cards are processed.
            ProxyButton.VerifySetButtonInteractable( OKButton,     false ) ;
            ProxyButton.VerifySetButtonInteractable( CancelButton, false ) ;

            SceneSingleton< TopBar >.Instance.SetInteractable( false ) ;

            // Filled by the handler with any reply; the wait below ends on the first one received.
            NetMessage response = null;

            ulong tok = GlobalSingleton< ClientController >.Instance.RegisterMessageHandler( this, (umsg, context) =>
                                                                                                  {
                                                                                                      response = umsg ;
                                                                                                  }) ;
            ClientController.SendEx( new AutoUnmake_ClFe( tok, charge:false ) ) ;
            yield return new WaitUntil( () => response != null ) ;

            // A reply of the wrong type or without a card list clears the modal state without
            // changing any counts.
            if( !XDebug.Verify( response.EMessage == EMessage.AutoUnmake ) )
            {
                ModalStates.Instance.Clear( ModalState.Crafting ) ;
                yield break;
            }
            AutoUnmake_FeCl data = response as AutoUnmake_FeCl;
            if( !XDebug.Verify( data != null && data.Cards != null ) )
            {
                ModalStates.Instance.Clear( ModalState.Crafting ) ;
                yield break;
            }

            int offScreenFxCount = 0 ;
            // The running essence starts at the reply's Essence and grows by each card's essence,
            // so the top bar counts up; a reply of 100 with cards worth 5 and 10 sets 100, then
            // 105, then 115.
            int finalEssence = data.Essence ;

            GlobalSingleton< ClientController >.Instance.LocalUpdateEssence( finalEssence );

            foreach( AutoUnmake_FeCl.Info info in data.Cards )
            {
                GUID guid = info.guid ;

                CardData cd = CardDatabase.Instance.GetCardData( guid, string.Empty ) ;

                if( !XDebug.Verify( cd != null ) ) { continue ; }

                    // Each listed card is set to its rarity's maximum deck count in both the
                    // client collection and the UI collection, and loses its new flag.
                    uint maxcount = GameDatabase.GetMaxCountInDeckByRarity( cd.rarity ) ;

                    finalEssence += info.essence ;

                    GlobalSingleton< ClientController >.Instance.LocalUpdateEssence( finalEssence );
                                       GlobalSingleton< ClientController >.Instance.Collection.SetCardCount( guid, maxcount );
                                                                                                      collection.Cards.SetCardCount( guid, maxcount );
                                                                               GlobalSingleton< ClientController >.Instance.Collection.SetIsNew( guid, false );

                // Cards the UI collection cannot find as an EditorCard get no visual update.
                EditorCard card = collection.FindCard( guid ) as EditorCard ;
                if( card != null )
                {
                    bool playFx = collection.IsInView( card ) ;

                    // Visible cards always get an effect; cards out of view get one only until
                    // MaxOffScreenFx is reached. With the cap at 20 and 30 cards out of view, 20
                    // play effects and 10 update at once.
                    if( playFx || ( offScreenFxCount < MaxOffScreenFx ) )
                    {
                        FxParams fxParams = new FxParams( card.gameObject, SceneSingleton< TopBar >.Instance.EssenceIcon );
                        FxRoot fxRoot = FxRoot.PlayFromPrefab( GlobalSingleton< GameDatabase >.Instance.prefabs.UnmakeFx, fxParams );

                        // The card's display updates in step with the effect's contact time, not
                        // straight away.
                        StartCoroutine( delayedUpdateCardAfterUnmake( card, fxRoot.ContactTime ) );

                        if( !playFx ) { ++ offScreenFxCount ; }

                        // Only cards that played an effect add this delay: with PerTime 0.1,
                        // twelve effects take about 1.2 seconds before the final 2-second wait.
                        yield return new WaitForSeconds( PerTime ) ;
                    }
                    else
                    {
                        StartCoroutine( delayedUpdateCardAfterUnmake( card, 0 ) );
                    }
                }
            }

            // Gives the last effects time to play out before the modal state is cleared.
            yield return new WaitForSeconds( 2 );

            ModalStates.Instance.Clear( ModalState.Crafting ) ;
        }
        //=============================================================================================================
        private IEnumerator delayedUpdateCardAfterUnmake( EditorCard card, float wait )
        //=============================================================================================================
        {
            // Half the delay passes before the copy count changes and the rest before the new,
            // owned and gallery states update; a wait of 0 applies both at once.
            yield return new WaitForSeconds( wait / 2 );

            uint count = GlobalSingleton< ClientController >.Instance.Collection.GetCardCount( card.Guid );
            card.SetupCount( count ) ;
            yield return new WaitForSeconds( wait / 2 );

            card.IsNew = false ;
            card.SetupNewVfx() ;
            // A card with a count of zero is shown as not owned and has its gallery disabled.
            card.IsOwned = count != 0;
            card.AllowGallery = card.IsOwned ;
            card.SetupGalleryButton() ;
        }
        //=============================================================================================================
        private void getValues( out int cards, out int essence ) // Standalone
        //=============================================================================================================
        {
            cards = 0 ;
            essence = 0 ;

            // Totals stay zero when there is no collection to read.
            if( !XDebug.Verify( collection != null && collection.Cards != null ) ) { return ; }

            foreach( KeyValuePair< GUID, uint > pair in collection.Cards )
            {
                GUID guid = pair.Key;
                uint count = pair.Value ;
                CardData cd = CardDatabase.Instance.GetCardData( guid, string.Empty );
                if( !XDebug.Verify( cd != null ) ) { continue ; }

                uint maxcount = GameDatabase.GetMaxCountInDeckByRarity( cd.rarity ) ;
                // Only copies above the rarity cap count: 5 copies with a cap of 3 give 2 excess,
                // and at 10 essence each add 20 to the total.
                if( count > maxcount )
                {
                    int excess = (int) ( count - maxcount ) ;
                    cards += excess ;

                    int unmakeAmount = CardCollection.GetUnmakeAmount( GlobalSingleton< ClientController >.Instance.GameSettings, cd, out var error ) ;

                    essence += unmakeAmount * excess ;
                }
            }
        }
    }
}
