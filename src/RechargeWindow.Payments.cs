using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace SyviRix {
internal sealed partial class RechargeWindow:Form {
    /// <summary>
    /// Sends the saved request (a retry reuses the same one) and shows the charge the server made.
    /// A lost reply or an error without the FAILED state leaves the outcome unknown, so the request
    /// is kept and Generate turns into "Consultar PIX"; only FAILED drops the request.
    /// </summary>
    private async Task Create() {
        if(working||IsDisposed)return;
        // The window is marked busy before the first await, so a second click cannot send another POST.
        working=true;polling=false;Actions();
        Dictionary<string,object> saved=null,created=null;
        try {
            saved=PixRequests.Prepare(root,userId,SelectedOption,(int)credits.Value);
            // The saved request object itself is posted, so a retry sends exactly the same JSON.
            var request=Data.Object(saved["request"]);
            var reply=await api.Call("/api/desktop/payments","POST",request);
            var charge=new Dictionary<string,object>{{"paymentId",Data.Text(reply,"id")},{"kind",Data.Text(reply,"kind")},{"familyCode",Data.Text(reply,"familyCode")},{"credits",Data.Text(reply,"credits")},{"amountCents",reply["price"]},{"qrCode",Data.Text(reply,"copyPaste")},{"qrCodeBase64",Data.Text(reply,"qrCodeBase64")},{"ticketUrl",Data.Text(reply,"ticketUrl")},{"expiresAt",Data.Text(reply,"expiresAt")}};
            // The charge is stored before the request is cleared, so a crash in between still
            // leaves a record that points to the charge.
            Data.SaveSecret(Path.Combine(root,"pending-pix.dat"),new Dictionary<string,object>{{"owner_user_id",userId},{"payment",charge}});
            created=charge;
            PixRequests.Clear(root,userId,Data.Text(request,"requestId"));
            if(!IsDisposed){payment=created;unresolvedRequest=false;Display();}
        } catch(ApiException error) when(error.State=="FAILED") {
            // Only a stated FAILED checkout proves no charge exists, so only then is the request dropped.
            try{PixRequests.Clear(root,userId,Data.Text(Data.Object(saved["request"]),"requestId"));}catch(Exception){}
            if(!IsDisposed){ResetPayment();notice.Text="O PIX não foi gerado: "+error.Message+" Você pode gerar um novo.";}
        } catch(Exception error) {
            // A charge already stored is shown even if clearing the request failed afterwards.
            if(IsDisposed)return;
            if(created!=null){payment=created;unresolvedRequest=false;Display();}
            else if(saved!=null){ShowRequest(saved);notice.Text="Não foi possível confirmar se o PIX foi gerado. Clique em Consultar PIX para conferir o mesmo pedido.";}
            else notice.Text=error.Message;
        } finally { working=false;Actions(); }
    }
    /// <summary>
    /// Cancels the current charge and creates one for the newly selected option only after the
    /// server confirms the cancellation; any doubt keeps the charge and its saved file.
    /// </summary>
    private async Task ReplacePayment() {
        // Without another option selected there is nothing to replace the charge with.
        int choice=products.SelectedIndex; if(working||IsDisposed||payment==null||choice<0||choice==pendingOptionIndex)return;
        var current=payment; string outcome;
        working=true;polling=false;Actions();
        try {
            var reply=await api.Call("/api/desktop/payments/"+Uri.EscapeDataString(Data.Text(current,"paymentId")),"DELETE",new Dictionary<string,object>{{"cancel",true}});
            object settled; outcome=reply.TryGetValue("settled",out settled)&&true.Equals(settled)?"cancelled":"uncertain";
        } catch(ApiException error) when(error.Code==409) { outcome="paid"; }
        catch(Exception) { outcome="uncertain"; }
        finally { working=false;Actions(); }
        if(outcome=="cancelled"&&payment==current)ClearSaved();
        if(IsDisposed||payment!=current)return;
        if(outcome=="cancelled") {
            // The pending entry is last in the list, so the chosen index survives its removal.
            timer.Stop();ResetPayment();if(choice>=0&&choice<options.Count)products.SelectedIndex=choice;
            notice.Text="PIX anterior cancelado. Gerando o novo PIX…";
            await Create();
        } else if(outcome=="paid") {
            // The server refuses to cancel a charge that may already be paid, so it is checked now.
            invoiceNote.Text="Este PIX não pode ser cancelado porque pode já ter sido pago. Aguarde a confirmação.";
            notice.Text=invoiceNote.Text;
            await Check();
        } else {
            invoiceNote.Text="O cancelamento deste PIX não foi confirmado. Ele continua ativo; tente trocar novamente em instantes.";
            notice.Text=invoiceNote.Text;
        }
    }
    /// <summary>
    /// Polls the current charge. A paid charge refreshes the account, runs the paid callback and
    /// closes the window; an ended charge is dropped; anything else keeps waiting. Errors only
    /// show a notice, since this runs from the timer.
    /// </summary>
    private async Task Check() {
        if(working||IsDisposed)return;
        if(payment==null){timer.Stop();return;}
        var current=payment; bool paid=false;
        working=polling=true;Actions();
        try {
            var reply=await api.Call("/api/desktop/payments/"+Uri.EscapeDataString(Data.Text(current,"paymentId")),"GET",null);
            if(IsDisposed||payment!=current)return;
            string status=Data.Text(reply,"status").ToUpperInvariant();
            if(status=="PAID"||status=="APPROVED") {
                timer.Stop();ClearSaved();ResetPayment();
                invoiceTitle.Text="PAGAMENTO CONFIRMADO";invoiceNote.Text="Pagamento confirmado. O benefício já está na sua conta.";notice.Text="Pagamento confirmado.";
                try{await refreshed();}catch(Exception){if(!IsDisposed)notice.Text="Pagamento confirmado. Não foi possível atualizar a conta agora.";}
                if(paidCallback!=null)await paidCallback(reply);
                paid=true;
            } else if(status=="CANCELLED"||status=="EXPIRED"||status=="REFUNDED"||status=="FAILED") {
                timer.Stop();ClearSaved();ResetPayment();
                notice.Text=(status=="EXPIRED"?"O PIX expirou sem pagamento.":status=="REFUNDED"?"O pagamento deste PIX foi estornado.":status=="FAILED"?"O pagamento deste PIX falhou.":"O PIX foi cancelado.")+" Gere um novo PIX quando quiser.";
            } else UpdateClock();
        } catch(Exception) {
            if(!IsDisposed)notice.Text=payment==null?"Pagamento confirmado. Confira sua conta.":"Não foi possível consultar o pagamento agora. O PIX continua ativo e será consultado de novo.";
        } finally { working=polling=false;Actions(); }
        // Closing happens after the busy flag is cleared, so FormClosing does not block it.
        if(paid&&!IsDisposed){DialogResult=DialogResult.OK;Close();}
    }
}
}
