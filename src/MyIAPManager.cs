/*
 * Runs in-app purchases through Unity IAP with one persistent instance. A purchase button call
 * stores the product ID, starts store initialisation if needed, and buys at once when the store is
 * ready. Otherwise it shows a loading canvas and polls every half second until initialisation
 * completes. A seven-second real-time timer in Update gives up and swaps in a try-again canvas,
 * which is removed once the same counter reaches nine. A finished purchase only sets a PlayerPrefs
 * flag.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using System.Collections;

public class MyIAPManager : MonoBehaviour, IStoreListener
{
    private IStoreController controller;
    private IExtensionProvider extensions;               // The store-specific Purchasing subsystems.
    /// <summary>
    /// Set just before InitiatePurchase and cleared by ProcessPurchase or OnPurchaseFailed, so a
    /// second request cannot start while one is pending.
    /// </summary>
    private bool m_PurchaseInProgress;

    /// <summary>
    /// Assigned by the first instance to wake; later copies destroy themselves in Awake.
    /// </summary>
    public static MyIAPManager _instance;
    public GameObject canvasPrefab;
    /// <summary>
    /// Loading canvas, created only when a purchase is requested before the store is ready.
    /// </summary>
    GameObject can;
    GameObject tryAgainCan;
    public GameObject tryAgain;
    /// <summary>
    /// Real-time seconds counted by Update; it runs from 0 to 7 while connecting, then on to 9 for
    /// the try-again canvas, and is reset only by PurchaseButtonClick.
    /// </summary>
    float adder = 0.0f;
    bool startTimer = false;
    bool TimerForTryAgain = false;
    /// <summary>
    /// Measured with realtimeSinceStartup rather than Time.deltaTime, so the countdowns still run
    /// when Time.timeScale is zero.
    /// </summary>
    public static float deltaTime;
    private static float _lastframetime = 0;
    /// <summary>
    /// Remembered so the purchase can go ahead later, when initialisation finishes after the click
    /// has returned.
    /// </summary>
    string proID;


    //builds the product catalogue and starts store initialisation
    void Init()
    {
        // Once a controller is stored, repeated clicks skip building the catalogue again.
        if (isInitialized())
        {
            return;
        }


        ConfigurationBuilder builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());


        // Every ID is registered as Consumable, so the store lets each one be bought again.
        builder.AddProduct("remove_ads", ProductType.Consumable);
        builder.AddProduct("buy_health", ProductType.Consumable);
        builder.AddProduct("cash_50k", ProductType.Consumable);
        builder.AddProduct("cash_100k", ProductType.Consumable);
        builder.AddProduct("cash_5k", ProductType.Consumable);
        builder.AddProduct("cash_20k", ProductType.Consumable);
        builder.AddProduct("helmet__3x", ProductType.Consumable);
        builder.AddProduct("helmet__6x", ProductType.Consumable);
        builder.AddProduct("helmet__12x", ProductType.Consumable);
        builder.AddProduct("shield__3x", ProductType.Consumable);
        builder.AddProduct("shield__6x", ProductType.Consumable);
        builder.AddProduct("shield__12x", ProductType.Consumable);
        builder.AddProduct("time_slot__6x", ProductType.Consumable);
        builder.AddProduct("time_slot__12x", ProductType.Consumable);
        builder.AddProduct("time_slot__24x", ProductType.Consumable);
        builder.AddProduct("boost__5x", ProductType.Consumable);
        builder.AddProduct("boost__10x", ProductType.Consumable);
        builder.AddProduct("boost__20x", ProductType.Consumable);
        builder.AddProduct("bullets__6x", ProductType.Consumable);
        builder.AddProduct("bullets__12x", ProductType.Consumable);
        builder.AddProduct("bullets__24x", ProductType.Consumable);
        builder.AddProduct("missile_4k", ProductType.Consumable);
        builder.AddProduct("missile_10k", ProductType.Consumable);
        builder.AddProduct("missile_20k", ProductType.Consumable);
        builder.AddProduct("ticket__20x", ProductType.Consumable);
        builder.AddProduct("ticket__10x", ProductType.Consumable);
        builder.AddProduct("ticket__15x", ProductType.Consumable);
        builder.AddProduct("ticket__5x", ProductType.Consumable);
        // Asynchronous; the result arrives later through OnInitialized or OnInitializeFailed.
        UnityPurchasing.Initialize(this, builder);
    }

    private void Awake()
    {
        // Seeds the frame clock so the first timed frame does not count time since startup.
        _lastframetime = Time.realtimeSinceStartup;
        if (_instance == null)
        {
            _instance = this;
            // Keeps the manager and its pending purchase alive across scene loads.
            DontDestroyOnLoad(this);
        }
        else if (this != _instance)
        {
            Destroy(this.gameObject);
        }
    }

    void Update()
    {
        //if store is still connecting
        if (startTimer == true)
        {
            // For example, a last frame at 10.00 s and now 10.25 s gives a deltaTime of 0.25 s.
            deltaTime = Time.realtimeSinceStartup - _lastframetime;
            _lastframetime = Time.realtimeSinceStartup;

            if (adder <= 7.0f)
            {
                adder += deltaTime;
                if (adder > 7.0f)
                {
                    adder = 7.0f;
                }

            }
            // Runs only once, because OnFailedFtn clears startTimer.
            if (adder >= 7.0f)
            {
                //timer completed but hasn't failed the transaction yet
                OnFailedFtn();
            }
        }
        //if connecting failed and try again is showing
        else if(TimerForTryAgain == true)
        {
            deltaTime = Time.realtimeSinceStartup - _lastframetime;
            _lastframetime = Time.realtimeSinceStartup;

            // The count continues from where connecting stopped, so after a timeout at 7 the
            // try-again canvas stays about 2 s. After an early failure at 1.5 it stays about 7.5
            // s.
            if (adder <= 9.0f)
            {
                adder += deltaTime;
                if (adder > 9.0f)
                {
                    adder = 9.0f;
                }

            }
            if (adder >= 9.0f)
            {
                destroyTry();
            }
        }
        // Escape closes only the loading canvas; the connection timer keeps running.
        if (Input.GetKeyDown(KeyCode.Escape) && can != null)
        {
            Destroy(can);
        }
    }

    //returns value if initialised correctly 
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        // Storing both references is what makes isInitialized return true.
        this.controller = controller;
        this.extensions = extensions;
        print("initialization Success: PASS");
        if (can != null)
        {
            //if TI is showing as its still connecting
            Destroy(can);
        }

        // Stops the polling coroutine so it does not call purchase a second time.
        StopCoroutine("check");
        purchase(proID);
        
        startTimer = false;
        TimerForTryAgain = false;

    }

    // returns error if unsuccessful
    public void OnInitializeFailed(InitializationFailureReason error)
    {
        print("initialization failed: " + error);
        // isInitialized is still false here, so this shows the try-again canvas.
        OnFailedFtn();
    }

    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        print("complete purchase");

        m_PurchaseInProgress = false;
        // The same flag is written for every product; saving at once keeps it if the app closes.
        PlayerPrefs.SetString("givePurchaseReward", "true");
        PlayerPrefs.Save();

        // Complete tells Unity IAP the purchase is finished and should not be delivered again.
        return PurchaseProcessingResult.Complete;
    }

    public void OnPurchaseFailed(UnityEngine.Purchasing.Product i, PurchaseFailureReason p)
    {
        m_PurchaseInProgress = false;
    }


    public void PurchaseButtonClick(string productID)
    {

        // Stops a running try-again countdown, but any try-again canvas already shown stays up.
        TimerForTryAgain = false;
        proID = productID;

        // Resets the clock base so the new countdown starts from this click.
        _lastframetime = Time.realtimeSinceStartup;
        adder = 0f;
        Init();

        //purchases if initialised, otherwise shows loading
        if (isInitialized())
        {
            purchase(productID);
            StopCoroutine("check");
        }
        else
        {
            // Not ready: start the 7-second timer, show loading, and poll for readiness.
            startTimer = true;
            can = Instantiate(canvasPrefab, new Vector3(0, 0, 0), Quaternion.identity);
            StartCoroutine("check");
        }

    }

    void OnFailedFtn()
    {
        // Reached either on the 7-second timeout or when initialisation reports failure.
        if (isInitialized() == false)
        {
            print("inside on failed");
            StopCoroutine("check");
            if (can != null)
            {
                Destroy(can);
            }
            //try again button/failed
            tryAgainCan = Instantiate(tryAgain, new Vector3(0, 0, 0), Quaternion.identity);
            startTimer = false;
            TimerForTryAgain = true;
        }
        else
        {
            // The store became ready just as the timer ran out, so the purchase goes ahead.
            if (can != null)
            {
                //if TI is showing as its still connecting
                Destroy(can);
            }
            StopCoroutine("check");
            purchase(proID);
            
            startTimer = false;
            TimerForTryAgain = false;
        }

    }

    void destroyTry()
    {
        TimerForTryAgain = false;
        if (tryAgainCan != null)
        {
            Destroy(tryAgainCan);
        }
    }

    IEnumerator check()
    {
        
        // Loops until StopCoroutine("check") stops it; that works because it was started by the
        // same string name.
        while (true)
        {            
            //purchases once initialised
            if (isInitialized())
            {
                if (can != null)
                {
                    //if TI is showing as its still connecting
                    Destroy(can);
                }
                StopCoroutine("check");
                purchase(proID);
                
                startTimer = false;
                TimerForTryAgain = false;
            }
            yield return new WaitForSeconds(0.5f);
        }

    }

    //checks if the purchase is initialised or not - PASS - ready to purchase else wait for initialised
    public bool isInitialized()
    {
        // Both references are set only in OnInitialized.
        return controller != null && extensions != null;
    }

    //initiates the purchase
    void purchase(string productID)
    {

        if (isInitialized())
        {
            if (can != null)
            {
                //if TI is showing as its still connecting
                Destroy(can);
            }
            // A pending purchase blocks new ones; the request is dropped, not queued.
            if (m_PurchaseInProgress == true)
            {
                Debug.Log("Please wait, purchase in progress");
                return;
            }

            if (controller == null)
            {
                Debug.LogError("Purchasing is not initialized");
                return;
            }

            // An ID that is not in the catalogue is logged and ignored.
            if (controller.products.WithID(productID) == null)
            {
                Debug.LogError("No product has id " + productID);
                return;
            }

            m_PurchaseInProgress = true;
            // The store answers later through ProcessPurchase or OnPurchaseFailed.
            controller.InitiatePurchase(controller.products.WithID(productID));

        }
    }
}
